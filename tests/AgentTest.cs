using System;
using System.IO;
using System.Text.Json;
using MibeRen.ADUserMgmt.Service;
using Xunit;
using static MibeRen.ADUserMgmt.Service.SignalRMessageHandler;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MibeRen.ADUserMgmt.Tests
{
    /// <summary>
    /// Each test gets a fresh copy of the sample directory and its own store, and the service's
    /// LdapClient initialised as the service start does.
    /// </summary>
    public abstract class AgentTest
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-tests", Guid.NewGuid().ToString());

        /// <summary>The text of the directory the stand-in reads now.</summary>
        protected string Ldif { get; private set; }

        protected AgentTest()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", Folder);
            UseDirectory(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.ldif")));
            SignalRMessageHandler.LdapClient.Initialize();
        }

        /// <summary>Points the stand-in at a new directory file with this text.</summary>
        protected void UseDirectory(string ldif)
        {
            Ldif = ldif;
            string file = Path.Combine(Folder, Guid.NewGuid() + ".ldif");
            File.WriteAllText(file, ldif);
            Environment.SetEnvironmentVariable("AD_STANDIN_LDIF", file);
        }

        protected static JsonElement Run(ADUserMgmtCommands command, object request) =>
            JsonDocument.Parse(new SignalRMessageHandler().HandleCommand((int)command, JsonSerializer.Serialize(request))).RootElement;
    }
}
