/*
 * The sync commands record in the local store what they last sent, so a second run of the same
 * request answers only what changed in between. Most tests run a command, change the sample
 * directory with UseDirectory or LeaveGroup, run the command again and compare the two answers.
 * They also read the USN watermarks the store keeps. The last tests call the store's
 * SyncWorkStations and the Crypto class directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MibeRen.ADUserMgmt.Service;
using NLog;
using Xunit;
using static MibeRen.ADUserMgmt.Service.SignalRMessageHandler;

namespace MibeRen.ADUserMgmt.Tests
{
    /// <summary>
    /// The sync commands, which keep their state in the local store, and the store's own rules.
    /// </summary>
    public class SyncTests : AgentTest
    {
        /// <summary>
        /// Every run of the computer sync here asks for the same group and OU, so each later run is
        /// answered against what the earlier runs stored.
        /// </summary>
        private static readonly object EngineeringComputers = new { Group = "Engineering Workstations", OrganisationUnit = "Engineering", Usn = 1 };

        /// <summary>
        /// Reloads the directory without one exact member line of the sample LDIF, which takes that
        /// member out of its group.
        /// </summary>
        private void LeaveGroup(string member)
        {
            UseDirectory(Ldif.Replace("member: " + member + "\n", string.Empty));
        }

        private static string[] Names(System.Text.Json.JsonElement list, string field) =>
            list.EnumerateArray().Select(e => e.GetProperty(field).GetString()).ToArray();

        [Fact]
        public void GetComputers_SendsNewMachinesThenRemovedOnes()
        {
            var first = Run(ADUserMgmtCommands.GetComputers, EngineeringComputers);
            // Both machines are new on the first run; WS02's ExternalId is kept to check the
            // removal report.
            Assert.Equal(new[] { "WS01", "WS02" }, Names(first.GetProperty("Computers"), "Name"));
            Assert.Equal("Engineering Workstations", first.GetProperty("ADGroups").GetProperty("GroupName").GetString());
            string ws02 = first.GetProperty("Computers")[1].GetProperty("ExternalId").GetString();

            LeaveGroup("CN=WS02,OU=Engineering,OU=Staff,DC=corp,DC=example,DC=com");
            var second = Run(ADUserMgmtCommands.GetComputers, EngineeringComputers);
            // After WS02 leaves the group nothing is new, and WS02 is reported removed by its
            // ExternalId. A third run does not report it again, and the stored workstation delete
            // watermark is 1023.
            Assert.Empty(second.GetProperty("Computers").EnumerateArray());
            Assert.Equal(new[] { ws02 }, second.GetProperty("RemovedComputers").EnumerateArray().Select(e => e.GetString()));
            Assert.Empty(Run(ADUserMgmtCommands.GetComputers, EngineeringComputers).GetProperty("RemovedComputers").EnumerateArray());
            Assert.Equal(1023, LdapDB.GetMaxUSN(Flags.DeleteWorkStationMaxUSN));
        }

        [Fact]
        public void DeletedGroupUserComputers_ForgetsTheGroupsMachines()
        {
            Run(ADUserMgmtCommands.GetComputers, EngineeringComputers);
            // A second run sends nothing, because both machines are already stored. Forgetting the
            // group with DeletedGroupUserComputers makes the next run send both again.
            Assert.Empty(Run(ADUserMgmtCommands.GetComputers, EngineeringComputers).GetProperty("Computers").EnumerateArray());
            var deleted = Run(ADUserMgmtCommands.DeletedGroupUserComputers, new { GroupIdentifierList = new[] { "Engineering Workstations" }, GroupType = 5 });
            Assert.Equal(1, deleted.GetProperty("Code").GetInt32());
            Assert.Equal(2, Run(ADUserMgmtCommands.GetComputers, EngineeringComputers).GetProperty("Computers").GetArrayLength());
        }

        [Fact]
        public void EnableDisableAgent_StoresTheFlagForThisAgentOnly()
        {
            // An AgentName other than this machine's is answered as not matched in the Response
            // field.
            Assert.Equal("Request Agent is not matched", Run(ADUserMgmtCommands.EnableDisableAgent, new { AgentName = "other-host", IsEnabled = 1, ActionType = 2 }).GetProperty("Response").GetString());

            // ActionType 2 is the debug switch. IsEnabled 1 stores IsDebugEnabled as "1" and
            // enables Debug on every NLog rule, and IsEnabled 0 disables it on all of them.
            Assert.Equal(1, Run(ADUserMgmtCommands.EnableDisableAgent, new { AgentName = Environment.MachineName, IsEnabled = 1, ActionType = 2 }).GetProperty("Code").GetInt32());
            Assert.Equal("1", LdapDB.GetConfig("IsDebugEnabled"));
            Assert.True(LogManager.Configuration.LoggingRules.All(rule => rule.IsLoggingEnabledForLevel(LogLevel.Debug)));
            Run(ADUserMgmtCommands.EnableDisableAgent, new { AgentName = Environment.MachineName, IsEnabled = 0, ActionType = 2 });
            Assert.DoesNotContain(LogManager.Configuration.LoggingRules, rule => rule.IsLoggingEnabledForLevel(LogLevel.Debug));

            // Disabling the agent discards the sync state.
            Run(ADUserMgmtCommands.GetComputers, EngineeringComputers);
            // ActionType 1 with IsEnabled 1 stores IsDisableService and clears the stored
            // machines, so the run after it sends both machines again.
            Run(ADUserMgmtCommands.EnableDisableAgent, new { AgentName = Environment.MachineName, IsEnabled = 1, ActionType = 1 });
            Assert.Equal("1", LdapDB.GetConfig("IsDisableService"));
            Assert.Equal(2, Run(ADUserMgmtCommands.GetComputers, EngineeringComputers).GetProperty("Computers").GetArrayLength());

            // The settings window drops the sync tables on a change of portal while the service runs.
            LdapDB.DropTableWhileSwitchAgent();
            // Dropping the tables also leaves nothing stored, so both machines are sent once more.
            Assert.Equal(2, Run(ADUserMgmtCommands.GetComputers, EngineeringComputers).GetProperty("Computers").GetArrayLength());
        }

        [Fact]
        public void GetUsersByOusGroups_SendsNewUsersThenOneWhoLeft()
        {
            var request = new { Group = new[] { "Sales" }, OrganisationUnit = "Staff", Usn = 1, UniqueUserId = "u1" };
            // Gives bob's entry, found by its mobile number, an otherMobile value so that the
            // record sent for him after he leaves can be checked for it.
            UseDirectory(Ldif.Replace("mobile: +1 555 0102\n", "mobile: +1 555 0102\notherMobile: +1 555 0999\n"));
            var first = Run(ADUserMgmtCommands.GetUsersByOusGroups, request).GetProperty("LdapGroupUser")[0];
            Assert.Equal("Sales", first.GetProperty("ADGroup").GetProperty("GroupName").GetString());
            Assert.Equal(new[] { "alice", "bob" }, Names(first.GetProperty("ADAzureUsers"), "onPremisesSamAccountName"));

            LeaveGroup("CN=Bob Jones,OU=Staff,DC=corp,DC=example,DC=com");
            var second = Run(ADUserMgmtCommands.GetUsersByOusGroups, request).GetProperty("LdapGroupUser")[0].GetProperty("ADAzureUsers");
            // With bob out of Sales, the second run lists only him: a disabled account carrying
            // his otherMobile number. The user delete watermark becomes 1023.
            Assert.Equal(new[] { "bob" }, Names(second, "onPremisesSamAccountName"));
            Assert.False(second[0].GetProperty("AccountEnabled").GetBoolean());
            Assert.Equal("+1 555 0999", second[0].GetProperty("OtherMobile").GetString());
            // The deleted users were looked up through the service's bound directory.
            Assert.Equal(1023, LdapDB.GetMaxUSN(Flags.DeleteUserInfoMaxUSN));
        }

        [Fact]
        public void GetUsersByOusGroups_ForAnOuSendsItsSubOusGroupsAndUsers()
        {
            // The watermark is the largest USN under the OU: Staff changed after Engineering.
            UseDirectory(Ldif.Replace("uSNChanged: 1001\n", "uSNChanged: 1050\n"));
            var groups = Run(ADUserMgmtCommands.GetUsersByOusGroups, new { OrganisationUnit = "Staff", Usn = 0 }).GetProperty("LdapGroupUser");
            // Groups the answer by group name and keeps the users of the first entry for each
            // name.
            var byName = groups.EnumerateArray().GroupBy(g => g.GetProperty("ADGroup").GetProperty("GroupName").GetString())
                               .ToDictionary(g => g.Key, g => Names(g.First().GetProperty("ADAzureUsers"), "onPremisesSamAccountName"));
            // The users of the sub-OU come under Engineering, alice and bob come under Staff
            // itself, and the Sales group is sent too.
            Assert.Equal(new[] { "carol", "dave", "erin" }, byName["Engineering"]);
            Assert.Equal(new[] { "alice", "bob" }, byName["Staff"]);
            Assert.Contains("Sales", byName.Keys);
            Assert.Equal(1050, groups.EnumerateArray().First(g => g.GetProperty("ADGroup").GetProperty("GroupName").GetString() == "Staff").GetProperty("ADGroup").GetProperty("Usn").GetInt64());
        }

        [Fact]
        public void SyncWorkStations_FollowsDisabledEmptyAndChangedMachines()
        {
            var ws = new WorkStation { GroupIdentifier = "G", MachineName = "PC1", ExternalId = "id1", MaxUsn = 10 };
            // The first sync of PC1 reports it as new, and an identical second sync reports
            // nothing.
            Assert.Single(LdapDB.SyncWorkStations(new List<WorkStation> { ws }).NewMachineNames);
            Assert.Empty(LdapDB.SyncWorkStations(new List<WorkStation> { ws }).NewMachineNames);

            // A machine deleted in the directory is disabled, and comes back as new.
            Assert.Equal("PC1", LdapDB.SyncDisabledWorkStations(new List<WorkStation> { new WorkStation { MachineName = "PC1", ExternalId = "id1" } }).NewMachineNames.Single().MachineName);
            Assert.Single(LdapDB.SyncWorkStations(new List<WorkStation> { ws }).NewMachineNames);

            // A higher MaxUsn for the same machine counts as a change and is reported as new.
            ws.MaxUsn = 11;
            Assert.Single(LdapDB.SyncWorkStations(new List<WorkStation> { ws }).NewMachineNames);

            // A group entry with no machine name reports nothing new and lists PC1, by ExternalId
            // id1, as removed from group G.
            var empty = LdapDB.SyncWorkStations(new List<WorkStation> { new WorkStation { GroupIdentifier = "G" } });
            Assert.Empty(empty.NewMachineNames);
            Assert.Equal("id1", empty.RemovedMachineNames.Single().ExternalId);
        }

        [Fact]
        public void Crypto_RoundTripsAndRejectsAlteredTextOrWrongSecret()
        {
            var crypto = new Crypto();
            string sealedText = crypto.Encrypt("s3cret pass", "machine-key");
            // Decrypt needs the same secret that Encrypt used; empty sealed text decrypts to an
            // empty string.
            Assert.Equal("s3cret pass", crypto.Decrypt(sealedText, "machine-key"));
            Assert.Equal(string.Empty, crypto.Decrypt(string.Empty, "machine-key"));

            byte[] bytes = Convert.FromBase64String(sealedText);
            // Flipping one bit of the sealed bytes makes Decrypt throw a CryptographicException
            // instead of returning altered text. A different secret does the same.
            bytes[bytes.Length - 40] ^= 1;
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => crypto.Decrypt(Convert.ToBase64String(bytes), "machine-key"));
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => crypto.Decrypt(sealedText, "other-key"));
        }
    }
}
