/*
 * A settings window that loads the agent's stored configuration, lets the user edit it, and on
 * save writes it back through LdapDB, installs or reconfigures the Windows service, and reports
 * the result to the server. Page_Loaded fills the fields through ReadConfig and makes up a device
 * id if none is stored. SaveButton_ClickAsync reads the fields and calls ConfigureADService, which
 * stores the values, sets the Debug log level, grants account rights, and creates or restarts the
 * service. Only after that succeeds does it call SendSaveLdapDirToServer and compare host names.
 * Lost-focus handlers tidy the text fields before they are saved.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows;
using NLog;
using NLog.Config;
using MibeRen.ADUserMgmt.Service;

namespace MibeRen.AD.Agent.Config
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Window
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance shares it. ReadConfig sets it from the store, Page_Loaded
        /// swaps an empty value for a new GUID, and ConfigureADService writes it back.
        /// </summary>
        public static string DefaultDeviceId { get; internal set; } = string.Empty;
        public string Sid { get; }
        public string LocalAccountName { get; set; }
        public string DomainName { get; set; }
        public string ComputerName { get; set; }
        public string ApiUserName { get; set; }
        public string UserPrincipalName { get; set; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public bool IsDomainUser { get; set; }
        public string MsAccountName { get; set; }
        public string EmailAddress { get; set; }
        public double ScreenHeight { get; set; }

        public SettingsPage()
        {
            logger.Trace("Settings page enter");
            InitializeComponent();
            btnSpinner.Visibility = Visibility.Collapsed;
            xAppKey.Focus();
            logger.Trace("Settings page exit");
        }
        private void ReadConfig()
        {
            try
            {
                logger.Trace("ReadConfig");
                // Called before any read here, as ConfigureADService also does before writing.
                LdapDB.CreateConfigTable();
                xServiceUserName.Text = LdapDB.GetConfig(Enums.ConfigValues.ServiceUserName);
                xServerUrl.Text = LdapDB.GetConfig(Enums.ConfigValues.ServerUrl);
                xAppKey.Text = LdapDB.GetConfig(Enums.ConfigValues.ApplicationId);
                xSecretKey.Text = LdapDB.GetConfig(Enums.ConfigValues.ApplicationKey);
                DefaultDeviceId = LdapDB.GetConfig(Enums.ConfigValues.DeviceId);
                // Decrypted with the app key loaded into xAppKey on the line above, so that field
                // must be filled first. Encryption and decryption build the same secret from that
                // key.
                string servicePwd = GetDecryptedMessage(LdapDB.GetConfig(Enums.ConfigValues.ServicePassword), xAppKey.Text);
                this.xServicePassword.Password = servicePwd;
                // Flags are stored as "1" or "0". Any other value, including an empty one, leaves
                // the box unchecked.
                xEnableDiagnostics.IsChecked = LdapDB.GetConfig(Enums.ConfigValues.IsDebugEnabled) == "1";
                xDisableservice.IsChecked = LdapDB.GetConfig(Enums.ConfigValues.IsDisableService) == "1";
            }
            catch (Exception ex)
            {
                // The fields after the one that failed are not filled and keep their designer
                // values.
                logger.Error(ex, "Exception in ReadConfig");
            }
        }
        /// <summary>
        /// Returns true only when a new service was created and started, or an existing one was
        /// reconfigured and restarted. Every path stores the diagnostics and disable flags.
        /// </summary>
        private async Task<bool> ConfigureADService(string serviceUserName, string servicePassword)
        {
            string serverUrl = string.Empty;
            string appKey = string.Empty;
            string secretKey = string.Empty;
            int? enableDiagnostics = 0;
            int? disableservice = 0;

            // The caller awaits with ConfigureAwait(false), so this can run off the UI thread.
            // Controls are read through the Dispatcher into the captured locals.
            await Dispatcher.InvokeAsync(() => {
                serverUrl = xServerUrl.Text;
                appKey = xAppKey.Text;
                secretKey = xSecretKey.Text;
                // Convert.ToInt16 on the nullable bool gives 1 for true and 0 for false or null.
                enableDiagnostics = Convert.ToInt16(xEnableDiagnostics.IsChecked);
                disableservice = Convert.ToInt16(xDisableservice.IsChecked);
            });

            LdapDB.CreateConfigTable();
            string serviceFilePath = Environment.GetEnvironmentVariable("ProgramFiles") + "\\MibeRen AD Agent\\MibeRen.ADUserMgmt.Service.exe";
            // Saved so the next save can compare it. SaveButton_ClickAsync reads the old value
            // before this call overwrites it.
            string hostname = CertifyAuthSettings.GetSubdomain(serverUrl);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.HostName, hostname);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.ServerUrl, serverUrl);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.ApplicationId, appKey);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.ApplicationKey, secretKey);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.DeviceId, DefaultDeviceId);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.ServiceUserName, serviceUserName);
            // The password is stored only in encrypted form, keyed by the app key saved two lines
            // earlier.
            string encryptedServicePassword = GetEncryptedMessage(servicePassword, appKey);
            LdapDB.InsertupdateConfig(Enums.ConfigValues.ServicePassword, encryptedServicePassword);
            // Turns Debug on or off for every NLog rule. ReconfigExistingLoggers applies the
            // change to loggers that already exist, such as the static logger fields.
            if (enableDiagnostics > 0)
            {
                foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
                {
                    rule.EnableLoggingForLevel(LogLevel.Debug);
                }
                LogManager.ReconfigExistingLoggers();
            }
            else
            {
                foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
                {
                    rule.DisableLoggingForLevel(LogLevel.Debug);
                }
                LogManager.ReconfigExistingLoggers();
            }
            logger.Trace("Saved Configuration");

            ///////////////////
            // Give rights to the user for the service
            ///////////////////
            PolicyHelper.SetRight(serviceUserName, "SeServiceLogonRight");
            PolicyHelper.SetRight(serviceUserName, "SeDenyInteractiveLogonRight");

            // Two paths: create and start a new service, or stop, reconfigure and restart the one
            // already registered.
            if (!ServiceHelper.ServiceExists())
            {
                // ServiceHelper registers an auto-start, own-process service under the given
                // account, with the executable path in quotes.
                if (ServiceHelper.CreateService(serviceFilePath, serviceUserName, servicePassword))
                {
                    if (ServiceHelper.StartService())
                    {
                        // ServiceController.Start only sends the request, so a fixed 5-second wait
                        // follows before reporting success.
                        await Task.Delay(5000).ConfigureAwait(false);

                        logger.Debug("Started service successfully");
                        LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDisableService, Convert.ToString(disableservice));
                        LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDebugEnabled, Convert.ToString(enableDiagnostics));
                        return true;
                    }
                    else
                    {
                        logger.Error("Failed to start service");
                        await Dispatcher.InvokeAsync(() =>
                        {
                            xStatus.Text = "Failed to start AD agent service.";
                        });
                    }
                }
                else
                {
                    logger.Error("Failed to create service");
                    await Dispatcher.InvokeAsync(() =>
                    {
                        xStatus.Text = "Failed to create AD agent service.";
                    });
                }
            }
            else
            {
                logger.Debug("Service already present");
                // StopService only stops a running service. The 2-second wait gives it time to
                // stop before the reconfiguration.
                ServiceHelper.StopService();
                await Task.Delay(2000).ConfigureAwait(false);
                // A failed reconfiguration is reported and the service is still restarted; the
                // method returns true only when both the reconfiguration and the restart succeed.
                bool configured = ServiceHelper.ConfigureService(serviceFilePath, serviceUserName, servicePassword);
                if (!configured)
                {
                    // Reports the last Win32 error recorded after ConfigureService's native calls.
                    logger.Error("Failed to configure service {0}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    await Dispatcher.InvokeAsync(() =>
                    {
                        xStatus.Text = "Failed to configure AD agent service.";
                    });
                }
                // StartService returns true whenever the service is found, including when it was
                // already running.
                bool started = ServiceHelper.StartService();
                await Task.Delay(5000).ConfigureAwait(false);

                LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDisableService, Convert.ToString(disableservice));
                LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDebugEnabled, Convert.ToString(enableDiagnostics));
                return configured && started;
            }
            // Reached only when creating or starting the new service failed.
            LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDisableService, Convert.ToString(disableservice));
            LdapDB.InsertupdateConfig(Enums.ConfigValues.IsDebugEnabled, Convert.ToString(enableDiagnostics));
            return false;
        }
        /// <summary>
        /// Async void event handler: every exception is caught here, because none can reach a
        /// caller.
        /// </summary>
        private async void SaveButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                logger.Trace("SaveButton_ClickAsync");
                string applicationKey = xAppKey.Text;
                string secretKey = xSecretKey.Text;
                string serverUrl = xServerUrl.Text;
                string serviceUserName = xServiceUserName.Text;
                string servicePassword = xServicePassword.Password;
                // Inverted on purpose: a checked "disable service" box sends 0 and an unchecked
                // one sends 1, while the debug flag maps straight across.
                int ldapSignalStatus = (xDisableservice.IsChecked == true) ? 0 : 1;
                int isDebugEnabled = (xEnableDiagnostics.IsChecked == true) ? 1 : 0;

                btnSpinner.Visibility = Visibility.Visible;
                // The whole form stays disabled until the success path or the catch block enables
                // it again.
                bodyStackPanel.IsEnabled = false;

                // After ConfigureAwait(false) the rest runs off the UI thread, so every later
                // control update goes through Dispatcher.InvokeAsync.
                await Task.Delay(100).ConfigureAwait(false);
                // Read before ConfigureADService stores the new host name, so the check below
                // compares the old value with the new one. If the stored value is null, ToLower
                // throws and the catch block handles it.
                string dbHostName = LdapDB.GetConfig(Enums.ConfigValues.HostName).ToLower();
                if (await ConfigureADService(serviceUserName, servicePassword).ConfigureAwait(false))
                {
                    if (await CertifyAuthSettings.SendSaveLdapDirToServer(applicationKey, secretKey, serverUrl, ldapSignalStatus, isDebugEnabled).ConfigureAwait(false))
                    {
                        string newHostName = CertifyAuthSettings.GetSubdomain(serverUrl);
                        // For example, a stored "a" and a new subdomain "b" differ, so the agent's
                        // tables are dropped. Matching names in any letter case keep them.
                        if (dbHostName != newHostName.ToLower())
                        {
                            LdapDB.DropTableWhileSwitchAgent();
                        }
                        await Dispatcher.InvokeAsync(() =>
                        {
                            xStatus.Text = "Configuration settings saved.";
                        });
                    }
                    else
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            xStatus.Text = "Failed to communicate with server.";
                        });
                    }
                }
                else
                {
                    // Any false from ConfigureADService lands here and replaces the more specific
                    // status text it may have set.
                    logger.Fatal("Failed to start service");
                    await Dispatcher.InvokeAsync(() =>
                    {
                        xStatus.Text = "Failed to start AD agent service.";
                    });
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    btnSpinner.Visibility = Visibility.Collapsed;
                    bodyStackPanel.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                await Dispatcher.InvokeAsync(() =>
                {
                    xStatus.Text = "Error during saving the settings.";
                    btnSpinner.Visibility = Visibility.Collapsed;
                    bodyStackPanel.IsEnabled = true;
                });
            }
        }
        private void ServerUrl_LostFocus(object sender, RoutedEventArgs e)
        {
            xServerUrl.Text = xServerUrl.Text.Trim();
            xServerUrl.Text = xServerUrl.Text.ToLower();
            if (xServerUrl.Text.Length > 0)
            {
                if (!xServerUrl.Text.EndsWith("/"))
                {
                    xServerUrl.Text += "/";
                }
                if (!xServerUrl.Text.StartsWith("https://") && !xServerUrl.Text.StartsWith("http://"))
                {
                    xServerUrl.Text = "https://" + xServerUrl.Text;
                }
            }
        }
        private void AppKey_LostFocus(object sender, RoutedEventArgs e)
        {
            xAppKey.Text = xAppKey.Text.Trim();
        }
        private void SecretKey_LostFocus(object sender, RoutedEventArgs e)
        {
            xSecretKey.Text = xSecretKey.Text.Trim();
        }
        /// <summary>
        /// BeginInvoke lets this be called from any thread. The text shows green for success and
        /// red for errors.
        /// </summary>
        private void UpdateStatus(string message, bool isError)
        {
            xStatus.Dispatcher.BeginInvoke(new Action(() =>
            {
                xStatus.Foreground = new System.Windows.Media.SolidColorBrush(isError ? System.Windows.Media.Colors.Red : System.Windows.Media.Colors.Green);
                xStatus.Text = message;
            }));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ReadConfig();
            if (string.IsNullOrEmpty(DefaultDeviceId))
            {
                // The new id is only held in memory until a successful save stores it through
                // ConfigureADService.
                DefaultDeviceId = Guid.NewGuid().ToString();
            }
            UpdateStatus(string.Empty, false);
        }
        /// <summary>
        /// Opens the config file at configPath, adds the key or replaces its value, and saves only
        /// the modified sections.
        /// </summary>
        public static void AddOrUpdateAppSetting(string configPath, string key, string value)
        {
            // Open App.Config of executable
            System.Configuration.Configuration config =
             ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);

            KeyValueConfigurationCollection settings = config.AppSettings.Settings;

            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Modified);
            Console.WriteLine("Updated '" + key + "' to '" + value + "' in: " + configPath);
        }
        private static string GetEncryptedMessage(string message, string applicationId)
        {
            Crypto crypto = new Crypto();
            // The secret is the machine's unique id joined to the app id. Decrypting works only
            // with the same id and the same app key.
            var sharedSecret = Config.GetUniqueId() + applicationId;
            return crypto.Encrypt(message, sharedSecret);
        }
        private static string GetDecryptedMessage(string message, string applicationId)
        {
            Crypto crypto = new Crypto();
            var sharedSecret = Config.GetUniqueId() + applicationId;
            return crypto.Decrypt(message, sharedSecret);
        }
    }
}
