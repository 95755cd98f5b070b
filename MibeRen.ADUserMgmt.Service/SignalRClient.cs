using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using NLog;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// The agent's connection to the portal: each command arrives from the hub as one JSON text,
    /// is answered by SignalRMessageHandler and the answer is posted back to the portal.
    /// </summary>
    public class SignalRClient
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly SignalRMessageHandler _handler = new SignalRMessageHandler();
        private readonly Common _common = new Common();
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private HubConnection _connection;

        /// <summary>
        /// Connects to the hub under the stored ServerUrl and keeps trying until the portal answers.
        /// </summary>
        public Task Start()
        {
            string hubUrl = LdapDB.GetConfig(Enums.ConfigValues.ServerUrl).TrimEnd('/') + "/adAgentHub";
            _connection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    options.Headers["ApplicationId"] = LdapDB.GetConfig(Enums.ConfigValues.ApplicationId);
                    options.Headers["ApplicationKey"] = LdapDB.GetConfig(Enums.ConfigValues.ApplicationKey);
                    options.Headers["CompanyHostName"] = LdapDB.GetConfig(Enums.ConfigValues.HostName);
                })
                .WithAutomaticReconnect()
                .Build();
            _connection.On<string>("ReceiveCommand", command => _ = Task.Run(() => OnCommand(command)));
            // Automatic reconnect gives up after a few tries; the agent then starts over.
            _connection.Closed += _ => Connect();
            return Connect();
        }

        private async Task Connect()
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    await _connection.StartAsync(_stopping.Token).ConfigureAwait(false);
                    logger.Info("Connected to the portal");
                    return;
                }
                catch (Exception ex) when (!_stopping.IsCancellationRequested)
                {
                    logger.Warn("Portal not reachable: {0}", ex.Message);
                    await Task.Delay(5000).ConfigureAwait(false);
                }
            }
        }

        public async Task Stop()
        {
            _stopping.Cancel();
            if (_connection != null)
            {
                await _connection.StopAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs one command and reports its answer; the sync commands also post their batches.
        /// </summary>
        public async Task OnCommand(string message)
        {
            var request = JsonSerializer.Deserialize<SignalRMessageHandler.GenericRequest>(message);
            string response;
            var status = Enums.SyncStatus.Completed;
            try
            {
                response = _handler.HandleCommand(request.Command, message);
                if (request.Command == (int)SignalRMessageHandler.ADUserMgmtCommands.GetUsersByOusGroups)
                {
                    await _common.UsersBatchProcess(request, JsonSerializer.Deserialize<SignalRMessageHandler.PostOUsResponse>(response)).ConfigureAwait(false);
                }
                else if (request.Command == (int)SignalRMessageHandler.ADUserMgmtCommands.GetComputers)
                {
                    await _common.WorkStationBatchProcess(request, response, JsonSerializer.Deserialize<SignalRMessageHandler.EnumComputerResponse>(response)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Command {0} failed", request.Command);
                response = ex.Message;
                status = Enums.SyncStatus.Failed;
            }
            await _common.SendApiResponse(response, request.UniqueId, Enums.ApiUrls.LdapResponse, (int)status).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the agent's stored flags with the machine name to the portal; ldapSignalStatus is
        /// 1 when the service is enabled, as the settings window sends it.
        /// </summary>
        public async Task UpdateAgentStatus()
        {
            string status = JsonSerializer.Serialize(new
            {
                ldapSignalStatus = LdapDB.GetConfig(Enums.ConfigValues.IsDisableService) == "1" ? 0 : 1,
                isDebugEnabled = LdapDB.GetConfig(Enums.ConfigValues.IsDebugEnabled) == "1" ? 1 : 0,
                systemName = Environment.MachineName
            });
            await _common.APIRequest(HttpMethod.Post, status, "SaveLdapDirectory").ConfigureAwait(false);
        }
    }
}
