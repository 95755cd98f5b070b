/*
 * Configures the agent against the portal. Portal settings are saved as JSON under the all-users
 * profile folder, a company host name is derived from the server URL, and the machine is
 * registered with the server. SendSaveLdapDirToServer builds a SaveLdapDirRequest from its
 * arguments and from machine facts, including a public IP found through GetPublicIPAddress. It
 * sends this through the same shared HttpClient and reports success only when the server answers
 * with response code 1. Errors are absorbed: loading returns null, saving and the IP lookup fall
 * back quietly, and registration returns false.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NLog;

namespace MibeRen.AD.Agent.Config
{
    internal static class CertifyAuthSettings
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// HTTP Client
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// method to extract sub domain
        /// </summary>
        /// <param name="authAPIUrl"></param>
        /// <returns></returns>
        public static string GetSubdomain(string authAPIUrl)
        {
            Uri uri = new Uri(authAPIUrl);
            string hostName = uri.Host.Split('.')[0];
            if (hostName.Contains("-"))
            {
                return hostName.Split('-')[1];
            }
            return String.Empty;
        }
        /// <summary>
        /// Method to append text to the install log file
        /// </summary>
        /// <param name="text"></param>
        private static void LogFile(string text)
        {
            try
            {
                // Appends to a fixed file in the TEMP folder without adding a newline. A failed
                // write is reported only to the console, so logging never interrupts the caller.
                File.AppendAllText(Environment.GetEnvironmentVariable("TEMP") + "\\AuthXRDPInstall.log", text);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to write to file");
            }
        }
        /// <summary>
        /// Method to load portal settings from RDPServerConfig.json file
        /// </summary>
        /// <returns></returns>
        public static PortalConfig LoadPortalSettings()
        {
            try
            {
                // Same path that SavePortalSettings writes:
                // %ALLUSERSPROFILE%\MibeRen\RDPServerConfig.json.
                string allUsersFolderPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + "\\MibeRen";
                string configFilePath = $"{allUsersFolderPath}\\RDPServerConfig.json";
                // A missing folder or file, or malformed JSON, lands in the catch and returns
                // null, so callers must check for null.
                string configJson = System.IO.File.ReadAllText(configFilePath);
                return JsonSerializer.Deserialize<PortalConfig>(configJson);
            }
            catch (Exception e)
            {
                LogFile("Exception occurred in LoadPortalSettings\n");
                LogFile(e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Method to save the portal configurations in RDPServerConfig.json
        /// </summary>
        /// <param name="portalConfig"></param>
        /// <returns></returns>
        public static void SavePortalSettings(PortalConfig portalConfig)
        {
            try
            {

                // This is recomputed from ServerURL on every save and overwrites whatever the
                // caller set. A ServerURL that is not an absolute URI throws here, and nothing is
                // written.
                portalConfig.CompanyHostName = GetSubdomain(portalConfig.ServerURL);

                string allUsersFolderPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + "\\MibeRen";
                // The folder is created first so the write succeeds on a first install.
                if (!Directory.Exists(allUsersFolderPath))
                {
                    Directory.CreateDirectory(allUsersFolderPath);
                }

                string configFilePath = $"{allUsersFolderPath}\\RDPServerConfig.json";
                //convert to json file
                string jsonConfig = JsonSerializer.Serialize(portalConfig);
                System.IO.File.WriteAllText(configFilePath, jsonConfig);
            }
            catch (Exception e)
            {
                LogFile("Exception occurred in SavePortalSettings\n");
                LogFile(e.StackTrace);
            }

        }


        /// <summary>
        /// Method to get the public IP Address
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GetPublicIPAddress()
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://ip4only.me/api/");
                request.Content = new StringContent("Hello");

                var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    string serverIp = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Returns the text between the first and second commas of the body, so a body
                    // of a,b,c yields b. Fewer than two commas, a non-success status or any
                    // exception yields an empty string.
                    int start = serverIp.IndexOf(',');
                    if (start >= 0)
                    {
                        int end = serverIp.IndexOf(',', start + 1);
                        if (end >= 0)
                        {
                            return serverIp.Substring(start + 1, end - start - 1);
                        }
                    }
                }
            }
            catch
            {
                //Possibly no internet connection
            }
            return String.Empty;
        }

        /// <summary>
        /// Method to save the client data to the server
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="applicationKey"></param>
        /// <param name="serverUrl"></param>
        /// <param name="ldapSignalStatus"></param>
        /// <param name="isDebugEnabled"></param>
        /// <returns></returns>
        public static async Task<bool> SendSaveLdapDirToServer(string applicationId, string applicationKey, string serverUrl, int ldapSignalStatus, int isDebugEnabled)
        {
            try
            {
                var saveLdapDirRequest = new SaveLdapDirRequest();
                saveLdapDirRequest.ApplicationId = applicationId;
                saveLdapDirRequest.ApplicationKey = applicationKey;
                saveLdapDirRequest.Id = 0;
                saveLdapDirRequest.SrcUserId = 1111;
                saveLdapDirRequest.CustomAttribute = false;
                saveLdapDirRequest.EncryptionKey = Config.GetUniqueId();
                // An empty string from the lookup is sent as it is.
                saveLdapDirRequest.ServerIP = await GetPublicIPAddress().ConfigureAwait(false);
                saveLdapDirRequest.SystemName = Environment.MachineName;
                saveLdapDirRequest.LdapSignalStatus = ldapSignalStatus;
                saveLdapDirRequest.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                saveLdapDirRequest.isDebugEnabled = isDebugEnabled;
                saveLdapDirRequest.DirectoryName = Environment.UserDomainName;
                saveLdapDirRequest.BaseDN = Environment.UserDomainName;

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                string payload = JsonSerializer.Serialize(saveLdapDirRequest, jsonOptions);

                var httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
                httpContent.Headers.Add("ApplicationId", applicationId);
                httpContent.Headers.Add("ApplicationKey", applicationKey);
                // These headers carry the credentials and the subdomain taken from serverUrl. A
                // null or non-absolute serverUrl throws inside GetSubdomain, and the catch turns
                // that into false.
                httpContent.Headers.Add("CompanyHostName", GetSubdomain(serverUrl));

                string url = $"{serverUrl}SaveLdapDirectory";
                logger.Debug(url);

                // A URL longer than 20 characters keeps its first 10 and last 7 characters around
                // ***, so a 30-character URL is logged as 20 characters. A shorter or null URL is
                // logged as *** alone.
                string maskedServerUrl = serverUrl?.Length > 20 ? 
                    serverUrl.Substring(0, 10) + "***" + serverUrl.Substring(serverUrl.Length - 7) : 
                    "***";
                logger.Debug("Request URL: {0}", maskedServerUrl);

                // Values are replaced only in the logged copy; the payload that is sent stays
                // unchanged. String.Replace throws on a null or empty search value, so
                // applicationKey and serverUrl must be non-empty to get past this point.
                string debugPayload = payload?.Replace(applicationKey, "***MASKED***")
                                              ?.Replace(serverUrl, maskedServerUrl) ?? "***";
                if (!string.IsNullOrEmpty(saveLdapDirRequest.EncryptionKey))
                {
                    debugPayload = debugPayload.Replace(saveLdapDirRequest.EncryptionKey, "***MASKED***");
                }
                logger.Debug("Request data: {0}", debugPayload);

                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = httpContent
                };

                using (var response = await httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (HttpContent responseContent = response.Content)
                        {
                            string result = await responseContent.ReadAsStringAsync().ConfigureAwait(false);

                            if (isDebugEnabled == 1) 
                            {
                                logger.Debug("Response received (debug mode)");
                            }

                            // Success needs a 2xx status, a non-empty body and response_code 1.
                            // Any other outcome, including a body that fails to deserialize, falls
                            // through to false.
                            if (!string.IsNullOrEmpty(result))
                            {
                                var commonApiResponse = JsonSerializer.Deserialize<CommonApiResponse>(result);
                                if (commonApiResponse.ResponseCode == 1)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Error("HTTP request failed with status code: {0}", response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts and other exceptions end here, and the method returns false.
                logger.Error(ex);
            }
            return false;
        }

    }
}
