/*
 * Each test sends one portal command through Run, with an anonymous object as the request, and
 * reads fields of the JSON answer through Code, Status and Strings. Several tests chain commands
 * in the same test: they change an account with one command and read the result back with another.
 * Each assertion therefore depends on the sample directory's starting state and on the steps
 * before it. GetVersion alone is checked on HandleCommand's raw return, which is bare text rather
 * than a JSON object.
 */
using System;
using System.Linq;
using Xunit;
using static MibeRen.ADUserMgmt.Service.SignalRMessageHandler;

namespace MibeRen.ADUserMgmt.Tests
{
    /// <summary>
    /// The portal's directory commands, answered through HandleCommand from the sample directory.
    /// </summary>
    public class CommandTests : AgentTest
    {
        /// <summary>
        /// Run gives the answer as a JsonElement, and GetProperty throws when it has no Code field,
        /// so an answer of the wrong shape fails the test instead of being read as zero.
        /// </summary>
        private static int Code(ADUserMgmtCommands command, object request) => Run(command, request).GetProperty("Code").GetInt32();

        private static string Status(ADUserMgmtCommands command, object request) => Run(command, request).GetProperty("Status").GetString();

        /// <summary>
        /// Reads one string field from each element of a JSON array in array order, so the asserts
        /// that compare its result also fix the order in which the command lists things.
        /// </summary>
        private static string[] Strings(System.Text.Json.JsonElement list, string field) =>
            list.EnumerateArray().Select(e => e.GetProperty(field).GetString()).ToArray();

        [Fact]
        public void Authenticate_AcceptsOnlyTheRightPasswordOfAnEnabledAccount()
        {
            // Only alice with her current password gets Code 1. A wrong password gets 0, and so
            // does bob, whose account IsAccountEnabled reports as disabled.
            Assert.Equal(1, Code(ADUserMgmtCommands.Authenticate, new { UserName = "alice", Password = "Passw0rd!" }));
            Assert.Equal(0, Code(ADUserMgmtCommands.Authenticate, new { UserName = "alice", Password = "wrong" }));
            Assert.Equal(0, Code(ADUserMgmtCommands.Authenticate, new { UserName = "bob", Password = "Passw0rd!" }));
        }

        [Fact]
        public void ChangePassword_ChecksTheAccountAndTheCurrentPassword()
        {
            Assert.Equal("Success", Status(ADUserMgmtCommands.ChangePassword, new { UserName = "alice", CurrentPassword = "Passw0rd!", NewPassword = "N3w!pass" }));
            // Signing in with the new password shows the change was written. It is also why the
            // next change, which still gives the old password, is refused as incorrect.
            Assert.Equal(1, Code(ADUserMgmtCommands.Authenticate, new { UserName = "alice", Password = "N3w!pass" }));
            Assert.Equal("Unable to change password. Error:Password incorrect", Status(ADUserMgmtCommands.ChangePassword, new { UserName = "alice", CurrentPassword = "Passw0rd!", NewPassword = "x" }));
            // bob is disabled and carol is locked, so these two refusals name the account state
            // instead of the password.
            Assert.Equal("Account is disabled", Status(ADUserMgmtCommands.ChangePassword, new { UserName = "bob", CurrentPassword = "Passw0rd!", NewPassword = "x" }));
            Assert.Equal("Account is locked", Status(ADUserMgmtCommands.ChangePassword, new { UserName = "carol", CurrentPassword = "Passw0rd!", NewPassword = "x" }));
        }

        [Fact]
        public void EnableAccount_EnablesAndRejectsAnotherSpelling()
        {
            // Enable is sent as a string: "true" enables bob, as the next read confirms, while
            // "False" gets Invalid Request rather than disabling him again.
            Assert.Equal("user enabled successfully", Status(ADUserMgmtCommands.EnableAccount, new { UserName = "bob", Enable = "true" }));
            Assert.True(Run(ADUserMgmtCommands.IsAccountEnabled, new { UserName = "bob" }).GetProperty("Enabled").GetBoolean());
            Assert.Equal("Invalid Request", Status(ADUserMgmtCommands.EnableAccount, new { UserName = "bob", Enable = "False" }));
        }

        [Fact]
        public void IsAccountEnabled_ReadsTheDisabledFlag()
        {
            Assert.True(Run(ADUserMgmtCommands.IsAccountEnabled, new { UserName = "alice" }).GetProperty("Enabled").GetBoolean());
            Assert.Equal("disabled", Status(ADUserMgmtCommands.IsAccountEnabled, new { UserName = "bob" }));
        }

        [Fact]
        public void IsAccountLocked_ReadsTheLockout()
        {
            Assert.True(Run(ADUserMgmtCommands.IsAccountLocked, new { UserName = "carol" }).GetProperty("Locked").GetBoolean());
            Assert.False(Run(ADUserMgmtCommands.IsAccountLocked, new { UserName = "alice" }).GetProperty("Locked").GetBoolean());
        }

        [Fact]
        public void UnlockAccount_ClearsTheLockout()
        {
            // Code 1 alone does not show that the lockout was cleared, so the state is read back
            // with IsAccountLocked.
            Assert.Equal(1, Code(ADUserMgmtCommands.UnlockAccount, new { UserName = "carol" }));
            Assert.False(Run(ADUserMgmtCommands.IsAccountLocked, new { UserName = "carol" }).GetProperty("Locked").GetBoolean());
        }

        [Fact]
        public void ResetPassword_SetsThePasswordAndUnlocks()
        {
            // One ResetPassword call both clears carol's lockout and gives her a password she can
            // sign in with; an account that does not exist gets Code 0.
            Assert.Equal(1, Code(ADUserMgmtCommands.ResetPassword, new { UserName = "carol", NewPassword = "R3set!pw" }));
            Assert.False(Run(ADUserMgmtCommands.IsAccountLocked, new { UserName = "carol" }).GetProperty("Locked").GetBoolean());
            Assert.Equal(1, Code(ADUserMgmtCommands.Authenticate, new { UserName = "carol", Password = "R3set!pw" }));
            Assert.Equal(0, Code(ADUserMgmtCommands.ResetPassword, new { UserName = "nobody", NewPassword = "x" }));
        }

        [Fact]
        public void GetPasswordExpiry_TellsNeverNowAndTheDate()
        {
            // dave's password never expires and erin's must change now, each flagged by a boolean.
            // For alice only the Date part of ExpiryDate is compared, so the time of day does not
            // matter.
            Assert.True(Run(ADUserMgmtCommands.GetPasswordExpiry, new { UserName = "dave" }).GetProperty("Never").GetBoolean());
            Assert.True(Run(ADUserMgmtCommands.GetPasswordExpiry, new { UserName = "erin" }).GetProperty("Now").GetBoolean());
            var alice = Run(ADUserMgmtCommands.GetPasswordExpiry, new { UserName = "alice" });
            Assert.Equal(new DateTime(2027, 1, 12), alice.GetProperty("ExpiryDate").GetDateTime().Date);
        }

        [Fact]
        public void SetPasswordExpiry_ExpiresNowOrNever()
        {
            // The second call, with Never set, replaces the state the first call left, so the
            // expiry read back follows the latest call.
            Assert.Equal(1, Code(ADUserMgmtCommands.SetPasswordExpiry, new { UserName = "alice", Now = true, Never = false }));
            Assert.Equal("User must change password at next logon", Status(ADUserMgmtCommands.GetPasswordExpiry, new { UserName = "alice" }));
            Assert.Equal(1, Code(ADUserMgmtCommands.SetPasswordExpiry, new { UserName = "alice", Now = false, Never = true }));
            Assert.Equal("Password never expires", Status(ADUserMgmtCommands.GetPasswordExpiry, new { UserName = "alice" }));
        }

        [Fact]
        public void GetUserDetails_ReportsStateExpiryAndAdmin()
        {
            // Expiry is free text, so only its start is checked. IsAdministrator is true for alice
            // and false for bob in the unchanged sample directory.
            var alice = Run(ADUserMgmtCommands.GetUserDetails, new { UserName = "alice" });
            Assert.True(alice.GetProperty("Enabled").GetBoolean());
            Assert.False(alice.GetProperty("Locked").GetBoolean());
            Assert.StartsWith("Password expiry is not null", alice.GetProperty("Expiry").GetString());
            Assert.True(alice.GetProperty("IsAdministrator").GetBoolean());
            Assert.False(Run(ADUserMgmtCommands.GetUserDetails, new { UserName = "bob" }).GetProperty("IsAdministrator").GetBoolean());
        }

        [Fact]
        public void GetVersion_AnswersTheAssemblyVersion()
        {
            Assert.Equal("1.0.0.0", new MibeRen.ADUserMgmt.Service.SignalRMessageHandler().HandleCommand((int)ADUserMgmtCommands.GetVersion, "{}"));
        }

        [Fact]
        public void GetOUs_FiltersByGroupThenByOrganisationUnit()
        {
            // With Usn 0 and no filters every OU is listed, Staff before Engineering. The answer's
            // Usn equals what LdapClient reports as the highest committed USN.
            var all = Run(ADUserMgmtCommands.GetOUs, new { Usn = 0 });
            Assert.Equal(new[] { "Staff", "Engineering" }, all.GetProperty("Ous").EnumerateArray().Select(o => o.GetString()));
            Assert.Equal(MibeRen.ADUserMgmt.Service.SignalRMessageHandler.LdapClient.GetHighestCommittedUSN(), all.GetProperty("Usn").GetInt64());
            // With Group "ENG" the first OU is Engineering, even though OrganisationUnit "sta"
            // alone matches only Staff, so Group is applied first. Both values match part of a
            // name in a different case.
            Assert.Equal("Engineering", Run(ADUserMgmtCommands.GetOUs, new { Group = "ENG", OrganisationUnit = "sta" }).GetProperty("Ous")[0].GetString());
            Assert.Equal("Staff", Run(ADUserMgmtCommands.GetOUs, new { OrganisationUnit = "sta" }).GetProperty("Ous").EnumerateArray().Single().GetString());
        }

        [Fact]
        public void GetDeletedOusAndGroups_ListTombstones()
        {
            // Deleted OUs and groups are listed under their tombstone names: the old name, then a
            // newline and DEL:. A Usn of 5000 returns nothing, so the request's Usn works as a
            // lower bound.
            Assert.StartsWith("Old OU\nDEL:", Run(ADUserMgmtCommands.GetDeletedOus, new { Usn = 0 }).GetProperty("Ous").EnumerateArray().Single().GetString());
            Assert.StartsWith("Old Group\nDEL:", Run(ADUserMgmtCommands.GetDeletedGroups, new { Usn = 0 }).GetProperty("Ous").EnumerateArray().Single().GetString());
            Assert.Empty(Run(ADUserMgmtCommands.GetDeletedOus, new { Usn = 5000 }).GetProperty("Ous").EnumerateArray());
        }

        [Fact]
        public void GetGroupsByOU_ListsTheGroupsBelowTheOu()
        {
            var groups = Run(ADUserMgmtCommands.GetGroupsByOU, new { Ou = "Engineering", Usn = 0 }).GetProperty("GroupList");
            Assert.Equal(new[] { "Engineering Workstations" }, Strings(groups, "Name"));
            Assert.Equal(3, Run(ADUserMgmtCommands.GetGroupsByOU, new { Ou = "Staff", Usn = 0 }).GetProperty("GroupList").GetArrayLength());
        }

        [Fact]
        public void GetUsersByGroup_ListsTheUserMembers()
        {
            // Adds an Enterprise Admins group with bob as its member, which makes bob an
            // administrator in the answer alongside alice.
            UseDirectory(Ldif + "\ndn: CN=Enterprise Admins,CN=Users,DC=corp,DC=example,DC=com\nobjectClass: group\nname: Enterprise Admins\n" +
                         "member: CN=Bob Jones,OU=Staff,DC=corp,DC=example,DC=com\n");
            var users = Run(ADUserMgmtCommands.GetUsersByGroup, new { Group = "Sales", Usn = 0 }).GetProperty("UserList");
            Assert.Equal(new[] { "alice", "bob" }, Strings(users, "SamAccountName"));
            Assert.True(users[0].GetProperty("IsAdministrator").GetBoolean());
            Assert.True(users[1].GetProperty("IsAdministrator").GetBoolean());
            Assert.Equal("Alice Smith", users[0].GetProperty("CommonName").GetString());
        }

        [Fact]
        public void ContainerCommands_ListContainersAndTheirObjects()
        {
            // Group filters containers by part of their name. For GetContainerComputers and
            // GetContainerUsers it instead names the container whose objects are listed.
            Assert.Equal(new[] { "Users", "Computers" }, Strings(Run(ADUserMgmtCommands.GetContainers, new { Usn = 0 }).GetProperty("Containers"), "Name"));
            Assert.Equal(new[] { "Computers" }, Strings(Run(ADUserMgmtCommands.GetContainers, new { Group = "comp", Usn = 0 }).GetProperty("Containers"), "Name"));
            Assert.Equal(new[] { "WS03" }, Strings(Run(ADUserMgmtCommands.GetContainerComputers, new { Group = "Computers" }).GetProperty("Container"), "Name"));
            Assert.Equal(new[] { "Frank Hill" }, Strings(Run(ADUserMgmtCommands.GetContainerUsers, new { Group = "Users" }).GetProperty("Container"), "Name"));
            Assert.Equal(new[] { "RegisteredDevices" }, Strings(Run(ADUserMgmtCommands.GetMsDsContainers, new { Usn = 0 }).GetProperty("Container"), "Name"));
        }

        [Fact]
        public void UnknownCommand_IsAnsweredUnsupported()
        {
            // GetUsersByOU is a value of ADUserMgmtCommands but is still answered with the
            // Unsupported operation status.
            Assert.Equal("Unsupported operation", Status(ADUserMgmtCommands.GetUsersByOU, new { }));
        }
    }
}
