/*
 * Each test gets its own HttpListener on a free loopback port, stored as ServerUrl along with
 * ApplicationId app-1. A background loop records the path, body and ApplicationId header of every
 * request, then answers it with _answer. Tests call the agent's posting code, or a command that
 * posts, and read the recorded bodies through Bodies. A post from an earlier test can still arrive
 * late, so asserts pick posts by path or by content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using MibeRen.ADUserMgmt.Service;
using Xunit;
using static MibeRen.ADUserMgmt.Service.SignalRMessageHandler;

namespace MibeRen.ADUserMgmt.Tests
{
    /// <summary>
    /// What the agent posts to the portal, received by a local listener that stands where the
    /// stored ServerUrl points.
    /// </summary>
    public class PortalTests : AgentTest, IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Concurrent because the listener loop fills it while the test thread reads it.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, string Body, string ApplicationId)> _posts = new ConcurrentQueue<(string, string, string)>();
        /// <summary>
        /// Status code sent back for every request; a test sets it before posting to make the
        /// portal report a failure.
        /// </summary>
        private HttpStatusCode _answer = HttpStatusCode.OK;

        public PortalTests()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            string url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            LdapDB.InsertupdateConfig("ServerUrl", url);
            LdapDB.InsertupdateConfig("ApplicationId", "app-1");
            // Requests are served one at a time. The loop ends when Dispose closes the listener
            // and the pending GetContextAsync fails inside the discarded task.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        _posts.Enqueue((context.Request.Url.AbsolutePath, reader.ReadToEnd(), context.Request.Headers["ApplicationId"]));
                    }
                    context.Response.StatusCode = (int)_answer;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// Parses the body of each recorded post to the given path, in arrival order.
        /// </summary>
        private List<JsonElement> Bodies(string path) => _posts.Where(p => p.Path == path).Select(p => JsonDocument.Parse(p.Body).RootElement).ToList();

        /// <summary>
        /// Builds a distinct user from the index i, which also fills the last, numeric argument.
        /// </summary>
        private static ADUserInfo User(int i) =>
            new ADUserInfo("cn" + i, "user" + i, "corp", "user" + i + "@corp", "User " + i, "U", i.ToString(), "S-1-5-21-1-" + i, "Sales", false, "", "id" + i, "", "", true, "", "", i);

        [Fact]
        public async Task UsersBatchProcess_PostsBatchesOfFifty()
        {
            // One group of 120 users, so batching splits it into 50, 50 and the remaining 20, and
            // every batch carries job-7 from the GenericRequest.
            var group = new LdapGroupUser(new ADGroup("Sales", "g1", false, "Staff", 5), Enumerable.Range(1, 120).Select(User).ToList(), new List<ADUserInfo>(), new List<ADUserInfo>());
            var result = new PostOUsResponse(1, "Sucess", new List<LdapGroupUser> { group }, new List<ADUserInfo>(), new ADSettings(), "corp", "Staff", "u1", 5, "", "1.0.0.0", 0);

            Assert.Equal(1, await new Common().UsersBatchProcess(new GenericRequest(4, false, "job-7"), result));

            var batches = Bodies("/ADJobs/AddLdapUsers");
            Assert.Equal(new[] { 50, 50, 20 }, batches.Select(b => b.GetProperty("LdapGroupUser")[0].GetProperty("ADAzureUsers").GetArrayLength()));
            Assert.All(batches, b => Assert.Equal("job-7", b.GetProperty("UniqueId").GetString()));
        }

        [Fact]
        public async Task FailedWorkstationPost_IsKeptUntilThePortalReportsItsSync()
        {
            // With the portal answering 500, the single workstation post fails and is sent only
            // once.
            _answer = HttpStatusCode.InternalServerError;
            var result = new EnumComputerResponse
            {
                Code = 1, Status = "Success", Computers = new List<ADComputerInfo> { new ADComputerInfo { Name = "WS01" } },
                RemovedComputers = new List<string>(), DisabledWorkStation = new List<WorkStation>(), ADGroups = new ADGroup("G", "g", false, "", 1)
            };
            await new Common().WorkStationBatchProcess(new GenericRequest(27, false, "job-8"), "", result);
            Assert.Single(Bodies("/ADJobs/AddUpdateWorkStaion"));

            // The failed post was kept as batch status 1, so reporting that id as completed gives
            // Code 1, while id 2, never stored, gives 0.
            Assert.Equal(1, Run(ADUserMgmtCommands.UpdateSyncStatus, new BatchProcessStatus { BatchProcessStatusId = 1, IsCompleted = 1 }).GetProperty("Code").GetInt32());
            Assert.Equal(0, Run(ADUserMgmtCommands.UpdateSyncStatus, new BatchProcessStatus { BatchProcessStatusId = 2, IsCompleted = 1 }).GetProperty("Code").GetInt32());
        }

        [Fact]
        public async Task SendApiResponse_PostsTheAnswerWithItsJob()
        {
            var response = await new Common().SendApiResponse("{\"Code\":1}", "job-9", Enums.ApiUrls.LdapResponse, (int)Enums.SyncStatus.Completed);

            Assert.Equal(1, response.ResponseCode);
            // A status post of an earlier test may come in too; it goes to another path.
            var post = _posts.Single(p => p.Path == "/ADJobs/LdapResponse");
            Assert.Equal("app-1", post.ApplicationId);
            Assert.Equal("{\"Message\":\"{\\u0022Code\\u0022:1}\",\"UniqueId\":\"job-9\",\"Version\":\"1.0.0.0\",\"SyncStatus\":1}", post.Body);
        }

        [Fact]
        public async Task OnCommand_ReportsTheAnswerOrTheFailure()
        {
            var client = new SignalRClient();
            // job-1 succeeds and job-2, which asks about an account that does not exist, fails.
            // Both are still posted back under their own UniqueId with the matching SyncStatus.
            await client.OnCommand("{\"Command\":8,\"UniqueId\":\"job-1\"}");
            await client.OnCommand("{\"Command\":14,\"UniqueId\":\"job-2\",\"UserName\":\"nobody\"}");

            var answers = Bodies("/ADJobs/LdapResponse").ToDictionary(b => b.GetProperty("UniqueId").GetString());
            Assert.Equal("1.0.0.0", answers["job-1"].GetProperty("Message").GetString());
            Assert.Equal((int)Enums.SyncStatus.Completed, answers["job-1"].GetProperty("SyncStatus").GetInt32());
            Assert.Equal((int)Enums.SyncStatus.Failed, answers["job-2"].GetProperty("SyncStatus").GetInt32());
        }

        [Fact]
        public void EnableDisableAgent_ReportsADisabledServiceAsZero()
        {
            // IsEnabled 1 with ActionType 1 disables the service, and the portal is told so as
            // ldapSignalStatus 0. SpinUntil waits up to 10 seconds for that post.
            Run(ADUserMgmtCommands.EnableDisableAgent, new { AgentName = Environment.MachineName, IsEnabled = 1, ActionType = 1 });

            // The status is posted in the background; a late post of an earlier test may come first.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Bodies("/SaveLdapDirectory").Any(b => b.GetProperty("ldapSignalStatus").GetInt32() == 0), 10000));
        }

        [Fact]
        public void GetComputersByOu_PostsEachGroupOfTheOu()
        {
            // Engineering Workstations -> Lab Group -> Lab PCs, which holds WS03.
            UseDirectory(Ldif.Replace("member: CN=WS02,OU=Engineering,OU=Staff,DC=corp,DC=example,DC=com\n",
                                      "member: CN=WS02,OU=Engineering,OU=Staff,DC=corp,DC=example,DC=com\nmember: CN=Lab Group,CN=Users,DC=corp,DC=example,DC=com\n") +
                         "\ndn: CN=Lab Group,CN=Users,DC=corp,DC=example,DC=com\nobjectClass: group\nname: Lab Group\nmember: CN=Lab PCs,CN=Users,DC=corp,DC=example,DC=com\n" +
                         "\ndn: CN=Lab PCs,CN=Users,DC=corp,DC=example,DC=com\nobjectClass: group\nname: Lab PCs\nmember: CN=WS03,CN=Computers,DC=corp,DC=example,DC=com\n");
            // Only the OU is given, so the answer itself holds no computers. The OU and each group
            // reached from it through membership, including the nested Lab Group and Lab PCs, are
            // posted separately with their direct computers. A group that holds only a group posts
            // none, and ToDictionary would throw if any group were posted twice.
            var answer = Run(ADUserMgmtCommands.GetComputers, new { OrganisationUnit = "Engineering", Usn = 0 });

            Assert.Empty(answer.GetProperty("Computers").EnumerateArray());
            var posted = Bodies("/ADJobs/AddUpdateWorkStaion").ToDictionary(b => b.GetProperty("ADGroups").GetProperty("GroupName").GetString(), b => b.GetProperty("Computers").GetArrayLength());
            Assert.Equal(2, posted["Engineering"]);
            Assert.Equal(2, posted["Engineering Workstations"]);
            Assert.Equal(0, posted["Lab Group"]);
            Assert.Equal(1, posted["Lab PCs"]);
        }
    }
}
