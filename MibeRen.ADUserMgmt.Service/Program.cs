using System.ServiceProcess;

namespace MibeRen.ADUserMgmt.Service
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ADUserMgmtService());
        }
    }

    /// <summary>
    /// The Windows service: binds the directory and keeps the portal connection while it runs.
    /// </summary>
    public class ADUserMgmtService : ServiceBase
    {
        private SignalRClient _client;

        public ADUserMgmtService()
        {
            ServiceName = "AuthXADAgent";
        }

        protected override void OnStart(string[] args)
        {
            SignalRMessageHandler.LdapClient.Initialize();
            _client = new SignalRClient();
            _ = _client.Start();
        }

        protected override void OnStop()
        {
            _client?.Stop().Wait();
        }
    }
}
