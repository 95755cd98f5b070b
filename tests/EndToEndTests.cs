using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MibeRen.ADUserMgmt.Service;
using Xunit;

namespace MibeRen.ADUserMgmt.Tests
{
    /// <summary>
    /// The portal stand-in and the service started as the README starts them: a command sent to
    /// the portal is answered back to it through the sample directory.
    /// </summary>
    public class EndToEndTests : AgentTest
    {
        [Fact]
        public void CommandSentToThePortal_IsAnsweredByTheService()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test's output folder to the folder holding Security.slnx, which is
            // the root for the relative paths below.
            while (!File.Exists(Path.Combine(root, "Security.slnx"))) { root = Path.GetDirectoryName(root); }
            // Binding port 0 lets the system pick a free port. The listener is stopped at once so
            // the portal can take that port.
            var socket = new TcpListener(System.Net.IPAddress.Loopback, 0);
            socket.Start();
            string portal = $"http://127.0.0.1:{((System.Net.IPEndPoint)socket.LocalEndpoint).Port}";
            socket.Stop();
            LdapDB.InsertupdateConfig("ServerUrl", portal + "/");
            Environment.SetEnvironmentVariable("AD_STANDIN_LDIF", Path.Combine(root, "stubs", "DirectoryServices", "sample.ldif"));
            string lockFile = Path.Combine(Folder, "agent.lock");
            var output = new StringBuilder();
            using var portalProcess = Start("dotnet", $"stubs/Portal/bin/Debug/net10.0/Portal.dll --urls {portal}", root);
            portalProcess.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
            portalProcess.BeginOutputReadLine();
            try
            {
                // mono-service returns once the service runs in the background. The service's
                // process id goes into the lock file, which the finally block reads to stop it.
                Start("mono-service", $"-l:{lockFile} -d:. MibeRen.ADUserMgmt.Service.exe", Path.Combine(root, "MibeRen.ADUserMgmt.Service", "bin", "Debug", "net48")).WaitForExit();
                using var http = new HttpClient();
                string answer = null;
                // Up to 60 tries are made. A post that fails while the portal is still starting is
                // retried, and each post that succeeds is followed by a second's wait for the
                // answer to reach the output.
                for (int i = 0; i < 60 && answer == null; i++)
                {
                    Thread.Sleep(1000);
                    try { http.PostAsync(portal + "/agent/command", new StringContent("{\"Command\":10,\"UniqueId\":\"e2e\",\"UserName\":\"carol\"}", Encoding.UTF8, "application/json")).Wait(); }
                    catch (AggregateException) { continue; }
                    Thread.Sleep(1000);
                    lock (output) { answer = output.ToString().Split('\n').FirstOrDefault(line => line.StartsWith("ADJobs/LdapResponse") && line.Contains("e2e")); }
                }
                Assert.NotNull(answer);
                Assert.Contains("\\u0022Locked\\u0022:true", answer);
            }
            finally
            {
                if (File.Exists(lockFile)) { Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())).Kill(); }
                portalProcess.Kill();
                // Lets the output reader reach the end before the pipe is closed; otherwise it can
                // read from the next file opened under the same descriptor.
                portalProcess.WaitForExit();
            }
        }

        private static Process Start(string file, string arguments, string directory) =>
            Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = file == "dotnet" });
    }
}
