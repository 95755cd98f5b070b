using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using NLog;
using System.Reflection;
using MibeRen.AD.Agent.Config;

namespace MibeRen.ADUserMgmt.Service
{
    public class Common
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient _httpClientPortal = new HttpClient();
        public static string ZipOutputFile { get; set; }

        /// <summary>
        /// Processes workstation data in batches.
        /// Splits large lists of workstations into smaller batches and sends each batch to the server.
        /// Handles new, removed, and disabled workstations by delegating to a workstation-specific batch processing logic.
        /// </summary>
        /// <param name="genericRequest">The request that started the process.</param>
        /// <param name="messageText">The message or response to be processed.</param>
        /// <param name="result">The object containing workstation information.</param>
        /// <returns>The original message text of message.</returns>
        public async Task<string> WorkStationBatchProcess(SignalRMessageHandler.GenericRequest genericRequest, string messageText, SignalRMessageHandler.EnumComputerResponse result)
        {
            // Define the batch size
            var batchSize = 50;

            // Splits the items into batches and sends each batch to the server, pausing between batches
            async Task CreateBatches<T>(List<T> items, Func<List<T>, SignalRMessageHandler.EnumComputerResponse> batchBuilder)
            {
                // The index moves by the batch size, so the loop runs ceil(Count / 50) times. A
                // list of exactly 50 items never reaches this helper, because the callers only use
                // it when Count is greater than 50.
                for (int index = 0; index < items.Count; index += batchSize)
                {
                    // Skip and Take keep the source order and never go past the end of the list.
                    // For example, with 120 items and a start index of 100, the slice holds the
                    // last 20 items.
                    List<T> batchData = items.Skip(index).Take(batchSize).ToList();
                    SignalRMessageHandler.EnumComputerResponse batchResult = batchBuilder(batchData);
                    var batchJson = System.Text.Json.JsonSerializer.Serialize(batchResult);
                    _logger.Debug("SendWorkstationApiResponse batch: {0} Batch {1} uniqueid: {2}", batchJson, index.ToString(), genericRequest.UniqueId);
                    // Each batch is posted on its own, and the whole run goes on after a failed
                    // one. So a later batch can reach the server while an earlier one sits in
                    // local storage waiting to be sent again.
                    if ((await APIRequest(HttpMethod.Post, batchJson, Enums.ApiUrls.LdapWorkStation).ConfigureAwait(false)).ResponseCode != 1)
                    {
                        _logger.Error("SendWorkstationApiResponse APIRequest failed for batch starting at index {0} uniqueid: {1}", index.ToString(), genericRequest.UniqueId);
                        // A failed batch is stored as the exact JSON object built for it, so a
                        // retry sends the same slice. That slice carries the same Usn, ADGroups
                        // and UniqueId as every other batch of this run.
                        AttachBatchProcessStatusId(batchResult);
                    }
                    // The two second pause also follows the last batch, so the call returns about
                    // two seconds after the final post. For example, 120 items make three batches
                    // (50, 50 and 20) and about six seconds of waiting in all.
                    await Task.Delay(2000);
                }
            }

            // If no result is provided, return early
            if (result == null)
            {
                // A null result returns the message unchanged, and nothing is sent or stored.
                return messageText;
            }

            try
            {
                // Processes new computers in batches.
                // - If the count of new computers exceeds the batch size, the data is split into smaller lists.
                // - Each batch is logged and sent via the provided batch logic.
                // - If the count is below the batch size, the data is processed in one go.
                if (result.Computers.Count > batchSize)
                {
                    _logger.Info("WorkStationBatchProcess WorkStations count :{0}, BatchSize :{1}", result.Computers.Count.ToString(), batchSize.ToString());

                    // Use helper method to process the collection of new workstations
                    await CreateBatches(result.Computers, (batchData) => new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,  // WorkStation result code
                        Status = result.Status, // WorkStation result status
                        DisabledWorkStation = new List<WorkStation>(), // No disabled workstations in this batch
                        Computers = batchData,  // New computers in the current batch
                        RemovedComputers = new List<string>(),  // No removed workstations in this batch
                        ADGroups = result.ADGroups, // Same AD groups as in the original result
                        Usn = result.Usn, // Same USN as the original result
                        UniqueId = genericRequest.UniqueId // Unique ID to identify the batch process
                    });
                }
                else if (result.Computers.Count > 0)
                {
                    _logger.Info("WorkStationBatchProcess WorkStations count :{0}, BatchSize :{1}", result.Computers.Count.ToString(), batchSize.ToString());
                    // Logs the list of computers in the workstation batch process
                    _logger.Debug("WorkStationBatchProcess WorkStations count :{0}, Computer list :{1}", result.Computers.Count.ToString(), System.Text.Json.JsonSerializer.Serialize(result.Computers));

                    // If the total new computers count is small or non-zero, process them in a single batch
                    SignalRMessageHandler.EnumComputerResponse batchResult = new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,
                        Status = result.Status,
                        DisabledWorkStation = new List<WorkStation>(),// No disabled workstations
                        Computers = result.Computers,
                        RemovedComputers = new List<string>(),// No removed workstations
                        ADGroups = result.ADGroups,
                        Usn = result.Usn,
                        UniqueId = genericRequest.UniqueId
                    };

                    // Serialize the batch and send it
                    var batchJson = System.Text.Json.JsonSerializer.Serialize(batchResult);
                    if ((await APIRequest(HttpMethod.Post, batchJson, Enums.ApiUrls.LdapWorkStation).ConfigureAwait(false)).ResponseCode != 1)
                    {
                        _logger.Error("SendWorkstationApiResponse APIRequest failed for batch starting at uniqueid: {0}", genericRequest.UniqueId);
                        AttachBatchProcessStatusId(batchResult);
                    }
                }

                // Processes removed computers in batches.
                // - If the count of removed computers exceeds the batch size, the data is split into smaller lists.
                // - Each batch is logged and sent via the provided batch logic.
                // - If the count is below the batch size, the data is processed in one go.
                if (result.RemovedComputers.Count > batchSize)
                {
                    // The other branches log the batch size here, but this message says there is
                    // none, even though the removed list is still split into batches of 50.
                    _logger.Info("WorkStationBatchProcess Removed WorkStations count :{0},No BatchSize.", result.RemovedComputers.Count.ToString());

                    // Use helper method to process the collection of removed workstations
                    await CreateBatches(result.RemovedComputers, (batchData) => new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,  // WorkStation result code
                        Status = result.Status, // WorkStation result status
                        DisabledWorkStation = new List<WorkStation>(), // No disabled workstations in this batch
                        Computers = new List<SignalRMessageHandler.ADComputerInfo>(),  // No New computers in this batch
                        RemovedComputers = batchData,  // Removed computers in the current batch
                        ADGroups = result.ADGroups, // Same AD groups as in the original result
                        Usn = result.Usn, // Same USN as the original result
                        UniqueId = genericRequest.UniqueId // Unique ID to identify the batch process
                    });
                }
                else if (result.RemovedComputers.Count > 0)
                {
                    // If the total removed computers count is small or non-zero, process them in a single batch
                    SignalRMessageHandler.EnumComputerResponse batchResult = new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,
                        Status = result.Status,
                        DisabledWorkStation = new List<WorkStation>(),// No disabled workstations
                        Computers = new List<SignalRMessageHandler.ADComputerInfo>(),
                        RemovedComputers = result.RemovedComputers,
                        ADGroups = result.ADGroups,
                        Usn = result.Usn,
                        UniqueId = genericRequest.UniqueId
                    };

                    // Serialize the batch and send it
                    var batchJson = System.Text.Json.JsonSerializer.Serialize(batchResult);
                    if ((await APIRequest(HttpMethod.Post, batchJson, Enums.ApiUrls.LdapWorkStation).ConfigureAwait(false)).ResponseCode != 1)
                    {
                        _logger.Error("SendWorkstationApiResponse APIRequest failed for batch starting at uniqueid: {0}", genericRequest.UniqueId);
                        AttachBatchProcessStatusId(batchResult);
                    }
                }

                // Processes disabled computers in batches.
                // - If the count of disabled computers exceeds the batch size, the data is split into smaller lists.
                // - Each batch is logged and sent via the provided batch logic.
                // - If the count is below the batch size, the data is processed in one go.
                if (result.DisabledWorkStation.Count > batchSize)
                {
                    _logger.Info("WorkStationBatchProcess Disabled WorkStations count :{0}, BatchSize :{1}", result.DisabledWorkStation.Count.ToString(), batchSize.ToString());

                    // Use helper method to process the collection of disabled workstations
                    await CreateBatches(result.DisabledWorkStation, (batchData) => new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,  // WorkStation result code
                        Status = result.Status, // WorkStation result status
                        DisabledWorkStation = batchData, // Disabled workstations in the current batch
                        Computers = new List<SignalRMessageHandler.ADComputerInfo>(),  // No New computers in this batch
                        RemovedComputers = new List<string>(),  // No removed workstations in this batch
                        ADGroups = result.ADGroups, // Same AD groups as in the original result
                        Usn = result.Usn, // Same USN as the original result
                        UniqueId = genericRequest.UniqueId // Unique ID to identify the batch process
                    });
                }
                else if (result.DisabledWorkStation.Count > 0)
                {
                    _logger.Info("WorkStationBatchProcess Disabled WorkStations count :{0},No BatchSize.", result.DisabledWorkStation.Count.ToString());
                    // If the total disabled computers count is small or non-zero, process them in a single batch
                    SignalRMessageHandler.EnumComputerResponse batchResult = new SignalRMessageHandler.EnumComputerResponse
                    {
                        Code = result.Code,
                        Status = result.Status,
                        DisabledWorkStation = result.DisabledWorkStation,
                        Computers = new List<SignalRMessageHandler.ADComputerInfo>(),
                        RemovedComputers = new List<string>(),
                        ADGroups = result.ADGroups,
                        Usn = result.Usn,
                        UniqueId = genericRequest.UniqueId
                    };

                    // Serialize the batch and send it
                    var batchJson = System.Text.Json.JsonSerializer.Serialize(batchResult);
                    if ((await APIRequest(HttpMethod.Post, batchJson, Enums.ApiUrls.LdapWorkStation).ConfigureAwait(false)).ResponseCode != 1)
                    {
                        _logger.Error("SendWorkstationApiResponse APIRequest failed for batch starting at uniqueid: {0}", genericRequest.UniqueId);
                        AttachBatchProcessStatusId(batchResult);
                    }
                }

                // When no workstations are found (all counts are 0), send a "no records found" response
                if (result.Computers.Count == 0 && result.RemovedComputers.Count == 0 && result.DisabledWorkStation.Count == 0)
                {
                    _logger.Info("WorkStationBatchProcess result count zero");

                    // Send the no data response to API
                    var noDataResponseJson = System.Text.Json.JsonSerializer.Serialize(result);
                    if ((await APIRequest(HttpMethod.Post, noDataResponseJson, Enums.ApiUrls.LdapWorkStation).ConfigureAwait(false)).ResponseCode != 1)
                    {
                        _logger.Error("SendWorkstationApiResponse APIRequest failed for batch starting at uniqueid: {0}", genericRequest.UniqueId);
                        // The stored object is the original result, not a copy, so the stored JSON
                        // is the full response that was received.
                        AttachBatchProcessStatusId(result);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "WorkStationBatchProcess Exception uniqueid: {0}", genericRequest.UniqueId.ToString());
                // The exception is rethrown after logging, so the caller decides what to do.
                // Batches posted before the failure stay posted.
                throw; // Rethrow the exception
            }

            // Return the original message text after processing all batches
            return messageText;
        }

        /// <summary>
        /// A stored row starts with IsCompleted set to 0, which marks it as not yet delivered. The
        /// full request body is kept so it can be sent again as it was.
        /// </summary>
        private static void AttachBatchProcessStatusId(SignalRMessageHandler.EnumComputerResponse batchResult)
        {
            LdapDB.InsertupdateBatchProcessStatus(new SignalRMessageHandler.BatchProcessStatus
            {
                IsCompleted = 0,
                JsonValue = System.Text.Json.JsonSerializer.Serialize(batchResult)
            });
        }

        /// <summary>
        /// Same rule as for workstation batches, but failed user posts are written through a
        /// separate database call.
        /// </summary>
        private static void AttachBatchUserProcessStatusId(SignalRMessageHandler.PostOUsResponse batchResult)
        {
            LdapDB.InsertupdateBatchProcessUsersStatus(new SignalRMessageHandler.BatchProcessStatus
            {
                IsCompleted = 0,
                JsonValue = System.Text.Json.JsonSerializer.Serialize(batchResult)
            });
        }

        /// <summary>
        /// Sends an HTTP request to the specified API URL with the given message and method.
        /// Configures headers and handles success or failure responses.
        /// </summary>
        /// <param name="httpMethod">The HTTP method to use (GET, POST, etc.).</param>
        /// <param name="sendMessageRequest">The message to be sent in the request body.</param>
        /// <param name="actionUrl">The API endpoint URL.</param>
        /// <returns>A success or failure message based on the response status.</returns>
        public async Task<CommonApiResponse> APIRequest(HttpMethod httpMethod, string sendMessageRequest, string actionUrl)
        {
            // The response code starts at 0 and becomes 1 only on a 2xx status. Callers treat
            // anything other than 1 as a failure, including exceptions.
            CommonApiResponse apiResponse = new CommonApiResponse
            {
                ResponseCode = 0 // Default to fail/In-Progress status

            };  //default failed

            try
            {
                // Create the HTTP content with the provided message and content type
                var httpContent = new StringContent(sendMessageRequest, System.Text.Encoding.UTF8, "application/json");
                // Slashes are trimmed on both sides so exactly one joins the base and the path.
                // For example, a base ending in "/" and the action "ADJobs/AddLdapUsers" give
                // "base/ADJobs/AddLdapUsers". SendApiResponse joins them with no trimming.
                var requestUri = $"{LdapDB.GetConfig(Enums.ConfigValues.ServerUrl).TrimEnd('/')}/{actionUrl.TrimStart('/')}";
                _logger.Debug("URL: {0}", requestUri);
                // At Debug level the whole request body, with user and workstation data, is
                // written to the log.
                _logger.Debug("sendMessageRequest: {0}", sendMessageRequest);
                var request = new HttpRequestMessage(httpMethod, requestUri) { Content = httpContent };

                // Add custom headers for the HTTP request
                request.Headers.Add("ApplicationId", LdapDB.GetConfig(Enums.ConfigValues.ApplicationId));
                // These values are read from configuration on every call. A change in the database
                // takes effect on the next request without a restart.
                request.Headers.Add("ApplicationKey", LdapDB.GetConfig(Enums.ConfigValues.ApplicationKey));
                request.Headers.Add("CompanyHostName", LdapDB.GetConfig(Enums.ConfigValues.HostName));
                // Headers are set on each request rather than on the shared client, so concurrent
                // calls do not share them.
                request.Headers.Remove("Authorization");

                // Send the HTTP request using the shared client instance; the client's own
                // timeout is the only limit on how long this waits.
                using var response = await _httpClientPortal.SendAsync(request).ConfigureAwait(false);
                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    _logger.Debug("APIRequest: API request is Success...");
                    apiResponse.ResponseCode = 1;
                }
                else
                {
                    _logger.Error("APIRequest Failed : status code is :{0}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions that occur during the request
                _logger.Error(ex, "APIRequest Exception");
                apiResponse.ResponseCode = 0;
                // The full exception text is kept for the caller, while the status code of a
                // non-2xx reply is only logged.
                apiResponse.ResponseText = ex.ToString();
            }
            return apiResponse; // Return the final apiResponse object with response details
        }

        /// <summary>
        /// Sends API response with the message and sync status.
        /// </summary>
        /// <param name="sendMessageRequest">The message content.</param>
        /// <param name="uniqueId">The unique identifier for the message.</param>
        /// <param name="actionUrl">The API endpoint URL.</param>
        /// <param name="syncStatus">The synchronization status.</param>
        /// <returns>The API response that reached the server.</returns>
        public async Task<CommonApiResponse> SendApiResponse(string sendMessageRequest, string uniqueId, string actionUrl, int syncStatus)
        {
            CommonApiResponse apiResponse = new CommonApiResponse
            {
                ResponseCode = 0 // Default to fail/In-Progress status

            };  //default failed

            try
            {
                // Clearing the default headers changes the shared static client for every request
                // that uses it afterwards.
                _httpClientPortal.DefaultRequestHeaders.Clear();
                // Create an ApiResponseModel instance with the message, unique ID, version, and sync status
                ApiResponseModel apiResponseModel = new ApiResponseModel(sendMessageRequest, uniqueId, Assembly.GetExecutingAssembly().GetName().Version.ToString(), syncStatus);
                var httpContent = new StringContent(System.Text.Json.JsonSerializer.Serialize(apiResponseModel), System.Text.Encoding.UTF8, "application/json");

                // Construct the full URL using the server URL from the configuration
                var url = LdapDB.GetConfig(Enums.ConfigValues.ServerUrl) + actionUrl;
                _logger.Trace("URL:{0}", url);
                _logger.Trace("{0}", System.Text.Json.JsonSerializer.Serialize(apiResponseModel));
                // Create an HTTP POST request with the URL and set the content and headers

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = httpContent
                };
                request.Headers.Add("ApplicationId", LdapDB.GetConfig(Enums.ConfigValues.ApplicationId));
                request.Headers.Add("ApplicationKey", LdapDB.GetConfig(Enums.ConfigValues.ApplicationKey));
                request.Headers.Add("CompanyHostName", LdapDB.GetConfig(Enums.ConfigValues.HostName));
                request.Headers.Remove("Authorization");

                // Send the HTTP request using the shared client instance
                using var response = await _httpClientPortal.SendAsync(request).ConfigureAwait(false);
                // Check if the response is successful
                if (response.IsSuccessStatusCode)
                {
                    string responseData = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.Trace("APIRequest: API request is Success. Response:{0}", responseData);
                    apiResponse.ResponseCode = 1;
                }
                else
                {
                    // If the request fails, log the status code
                    string responseData = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.Error("APIRequest : status code is :{0} Response:{1}", response.StatusCode, responseData);
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions that occur during the request
                apiResponse.ResponseCode = 0;
                // Unlike APIRequest, an exception here is not logged. The caller only sees it
                // through ResponseText.
                apiResponse.ResponseText = ex.ToString();
            }
            return apiResponse; // Return the final apiResponse object with response details
        }

        /// <summary>
        /// Processes users in batches based on the provided PostOUsResponse.
        /// Splits large sets of users into smaller lists (batches) and sends them sequentially.
        /// </summary>
        /// <param name="genericRequest">The request that started the process.</param>
        /// <param name="result">Contains the details of users to be processed.</param>
        public async Task<int> UsersBatchProcess(SignalRMessageHandler.GenericRequest genericRequest, SignalRMessageHandler.PostOUsResponse result)
        {
            try
            {

                _logger.Debug("UsersBatchProcess  uniqueid: {0}", genericRequest.UniqueId);
                var batchSize = 50;

                // Iterate through all the LdapGroupUsers
                for (int i = 0; i < result.LdapGroupUser.Count; i++)
                {
                    _logger.Debug("UsersBatchProcess LdapGroupUser.Count {0}  uniqueid: {1}", result.LdapGroupUser.Count.ToString(), genericRequest.UniqueId);
                    // Iterate through the ADAzureUsers in chunks of batchSize
                    for (int j = 0; j < result.LdapGroupUser[i].ADAzureUsers.Count; j += batchSize)
                    {
                        _logger.Debug("UsersBatchProcess ADAzureUsers.Count {0}  uniqueid: {1}", result.LdapGroupUser[i].ADAzureUsers.Count.ToString(), genericRequest.UniqueId);
                        List<SignalRMessageHandler.LdapGroupUser> batch = new List<SignalRMessageHandler.LdapGroupUser>();
                        List<SignalRMessageHandler.ADUserInfo> batchData = result.LdapGroupUser[i].ADAzureUsers.Skip(j).Take(batchSize).ToList();
                        _logger.Debug("UsersBatchProcess batchData.Count {0}  uniqueid: {1}", batchData.Count.ToString(), genericRequest.UniqueId);

                        // Only the users of this slice are sent. The two other user lists are sent
                        // empty in every batch.
                        SignalRMessageHandler.LdapGroupUser ldapGroupUser = new SignalRMessageHandler.LdapGroupUser(
                            result.LdapGroupUser[i].ADGroup,
                            batchData,
                            new List<SignalRMessageHandler.ADUserInfo>(),
                            new List<SignalRMessageHandler.ADUserInfo>()
                        );

                        batch.Add(ldapGroupUser);
                        // Every batch repeats the top level fields (Users, Settings, Domain, OU,
                        // Usn) and the request's UniqueId, so each post can be handled on its own.
                        // The last argument is passed as 0.
                        SignalRMessageHandler.PostOUsResponse post = new SignalRMessageHandler.PostOUsResponse(result.Code, result.Status, batch, result.Users, result.Settings, result.Domain, result.OrganisationUnit, result.UniqueUserId, result.Usn, genericRequest.UniqueId, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), 0);
                        // Serialize the batch
                        var messageText = System.Text.Json.JsonSerializer.Serialize(post);
                        _logger.Debug("UsersBatchProcess messageText {0}  uniqueid: {1}", messageText, genericRequest.UniqueId);
                        // Unlike the workstation path, there is no pause between user batches, and
                        // this await does not use ConfigureAwait(false).
                        if ((await APIRequest(HttpMethod.Post, messageText, Enums.ApiUrls.LdapUser)).ResponseCode != 1)
                        {
                            _logger.Error("UsersBatchProcess APIRequest failed for batch starting at index {0} uniqueid: {1}", j.ToString(), genericRequest.UniqueId);
                            AttachBatchUserProcessStatusId(post);
                        }
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "exception UsersBatchProcess uniqueid: {0}", genericRequest.UniqueId);
                return 0;
            }
        }
    }



}
