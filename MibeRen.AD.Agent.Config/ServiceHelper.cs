using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using NLog;

namespace MibeRen.AD.Agent.Config
{
    /// <summary>
    /// Wraps the Windows service control manager calls that create, start, stop and reconfigure the
    /// agent service, which is always named AuthXADAgent.
    /// </summary>
    internal class ServiceHelper
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Full access to a single service, passed to OpenService so that ChangeServiceConfig is
        /// allowed on the handle.
        /// </summary>
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// Tells ChangeServiceConfig to keep the current value of a numeric setting.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [Flags]
        public enum ServiceType : uint
        {
            /// <summary>
            /// Driver service.
            /// </summary>
            SERVICE_KERNEL_DRIVER = 0x00000001,

            /// <summary>
            /// File system driver service.
            /// </summary>
            SERVICE_FILE_SYSTEM_DRIVER = 0x00000002,

            /// <summary>
            /// Service that runs in its own process.
            /// </summary>
            SERVICE_WIN32_OWN_PROCESS = 0x00000010,

            /// <summary>
            /// Service that shares a process with one or more other services.
            /// </summary>
            SERVICE_WIN32_SHARE_PROCESS = 0x00000020,

            /// <summary>
            /// The service can interact with the desktop.
            /// </summary>
            SERVICE_INTERACTIVE_PROCESS = 0x00000100,
        }
        public enum ServiceStart : uint
        {
            /// <summary>
            /// A device driver started by the system loader. This value is valid only for driver services.
            /// </summary>
            SERVICE_BOOT_START = 0x00000000,

            /// <summary>
            /// A device driver started by the IoInitSystem function. This value is valid only for driver services.
            /// </summary>
            SERVICE_SYSTEM_START = 0x00000001,

            /// <summary>
            /// A service started automatically by the service control manager during system startup. For more information, see Automatically Starting Services.
            /// </summary>
            SERVICE_AUTO_START = 0x00000002,

            /// <summary>
            /// A service started by the service control manager when a process calls the StartService function. For more information, see Starting Services on Demand.
            /// </summary>
            SERVICE_DEMAND_START = 0x00000003,

            /// <summary>
            /// A service that cannot be started. Attempts to start the service result in the error code ERROR_SERVICE_DISABLED.
            /// </summary>
            SERVICE_DISABLED = 0x00000004,
        }
        public enum ServiceError
        {
            /// <summary>
            /// The startup program ignores the error and continues the startup operation.
            /// </summary>
            SERVICE_ERROR_IGNORE = 0x00000000,

            /// <summary>
            /// The startup program logs the error in the event log but continues the startup operation.
            /// </summary>
            SERVICE_ERROR_NORMAL = 0x00000001,

            /// <summary>
            /// The startup program logs the error in the event log. If the last-known-good configuration is being started, the startup operation continues. Otherwise, the system is restarted with the last-known-good configuration.
            /// </summary>
            SERVICE_ERROR_SEVERE = 0x00000002,

            /// <summary>
            /// The startup program logs the error in the event log, if possible. If the last-known-good configuration is being started, the startup operation fails. Otherwise, the system is restarted with the last-known good configuration.
            /// </summary>
            SERVICE_ERROR_CRITICAL = 0x00000003,
        }
        public enum ScmAccess : uint
        {
            SC_MANAGER_CONNECT = 0x00001,
            SC_MANAGER_CREATE_SERVICE = 0x00002,
            SC_MANAGER_ENUMERATE_SERVICE = 0x00004,
            SC_MANAGER_LOCK = 0x00008,
            SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,
            SC_MANAGER_ALL_ACCESS = 0xf003f,
            GENERIC_READ = 0x20014,
            GENERIC_WRITE = 0x20022,
            GENERIC_EXECUTE = 0x20009,
            GENERIC_ALL = 0xf003f,
        }
        public enum AccessMask : uint
        {
            /// <summary>
            /// Required to delete the object.
            /// </summary>
            DELETE = 0x00010000,

            /// <summary>
            /// Required to read information in the security descriptor for the object, not including the information in the SACL. To read or write the SACL, you must request the ACCESS_SYSTEM_SECURITY access right. For more information, see SACL Access Right.
            /// </summary>
            READ_CONTROL = 0x00020000,

            /// <summary>
            /// Required to modify the DACL in the security descriptor for the object.
            /// </summary>
            WRITE_DAC = 0x00040000,

            /// <summary>
            /// Required to change the owner in the security descriptor for the object.
            /// </summary>
            WRITE_OWNER = 0x00080000,

            SYNCHRONIZE = 0x00100000,

            STANDARD_RIGHTS_REQUIRED = 0x000F0000,

            STANDARD_RIGHTS_READ = 0x00020000,

            STANDARD_RIGHTS_WRITE = 0x00020000,

            STANDARD_RIGHTS_EXECUTE = 0x00020000,

            STANDARD_RIGHTS_ALL = 0x001F0000,

            SPECIFIC_RIGHTS_ALL = 0x0000FFFF,

            /// <summary>
            /// Required to read or write the SACL. This access right is not included with any of the other access rights; it must be explicitly specified. For more information, see SACL Access Right.
            /// </summary>
            ACCESS_SYSTEM_SECURITY = 0x01000000,

            /// <summary>
            /// MAXIMUM_ALLOWED
            /// </summary>
            MAXIMUM_ALLOWED = 0x02000000,

            /// <summary>
            /// Reserved
            /// </summary>
            GENERIC_READ = 0x80000000,

            /// <summary>
            /// Reserved
            /// </summary>
            GENERIC_WRITE = 0x40000000,

            /// <summary>
            /// Reserved
            /// </summary>
            GENERIC_EXECUTE = 0x20000000,

            /// <summary>
            /// Reserved
            /// </summary>
            GENERIC_ALL = 0x10000000,

            /// <summary>
            /// Required to read objects.
            /// </summary>
            DESKTOP_READOBJECTS = 0x00000001,

            /// <summary>
            /// Required to create a window.
            /// </summary>
            DESKTOP_CREATEWINDOW = 0x00000002,

            /// <summary>
            /// Required to create a menu.
            /// </summary>
            DESKTOP_CREATEMENU = 0x00000004,

            /// <summary>
            /// Required to set the desktop's hooks.
            /// </summary>
            DESKTOP_HOOKCONTROL = 0x00000008,

            /// <summary>
            /// Required to perform journal recording. This value is reserved. Do not use it.
            /// </summary>
            DESKTOP_JOURNALRECORD = 0x00000010,

            /// <summary>
            /// Required to perform journal playback. This value is reserved. Do not use it.
            /// </summary>
            DESKTOP_JOURNALPLAYBACK = 0x00000020,

            /// <summary>
            /// Required for the desktop to be enumerated.
            /// </summary>
            DESKTOP_ENUMERATE = 0x00000040,

            /// <summary>
            /// Required to create menus on the desktop.
            /// </summary>
            DESKTOP_WRITEOBJECTS = 0x00000080,

            /// <summary>
            /// Required to activate the desktop using the SwitchDesktop function.
            /// </summary>
            DESKTOP_SWITCHDESKTOP = 0x00000100,

            /// <summary>
            /// Required to enumerate the windows station's desktops.
            /// </summary>
            WINSTA_ENUMDESKTOPS = 0x00000001,

            /// <summary>
            /// Required for reading the attributes of a windows station.
            /// </summary>
            WINSTA_READATTRIBUTES = 0x00000002,

            /// <summary>
            /// Required to access the clipboard.
            /// </summary>
            WINSTA_ACCESSCLIPBOARD = 0x00000004,

            /// <summary>
            /// Required to create or remove a desktop.
            /// </summary>
            WINSTA_CREATEDESKTOP = 0x00000008,

            /// <summary>
            /// Required to writing the attributes of a windows station.
            /// </summary>
            WINSTA_WRITEATTRIBUTES = 0x00000010,

            /// <summary>
            /// Required to access global atoms.
            /// </summary>
            WINSTA_ACCESSGLOBALATOMS = 0x00000020,

            /// <summary>
            /// Required for exiting the window station.
            /// </summary>
            WINSTA_EXITWINDOWS = 0x00000040,

            /// <summary>
            /// Required for enumerating a windows station.
            /// </summary>
            WINSTA_ENUMERATE = 0x00000100,

            /// <summary>
            /// Required for reading the screen of a windows station.
            /// </summary>
            WINSTA_READSCREEN = 0x00000200,

            /// <summary>
            /// WINSTA_ALL_ACCESS
            /// </summary>
            WINSTA_ALL_ACCESS = 0x0000037F,
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
                                                  uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl,
                                                  string lpBinaryPathName, [Optional] string lpLoadOrderGroup,
                                                  [Optional] string lpdwTagId, [Optional] string lpDependencies,
                                                  [Optional] string lpServiceStartName, [Optional] string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType,
                                            uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup,
                                            IntPtr lpdwTagId, [In] char[] lpDependencies, string lpServiceStartName,
                                            string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr serviceHandle);

        public static bool CreateService(string filePath, string userName, string password)
        {
            // Requests every manager right; creating a service needs at least
            // SC_MANAGER_CREATE_SERVICE, so without elevation the handle is zero and the create
            // call below fails.
            IntPtr hmanager = OpenSCManager(null, null, (uint)ScmAccess.SC_MANAGER_ALL_ACCESS);
            // The binary path is wrapped in quotes because the path under Program Files contains
            // spaces; without them the service control manager would split the path at the first
            // space.
            IntPtr service = CreateService(hmanager, "AuthXADAgent", "MibeRen AD Agent", 0xF003F, (uint)ServiceType.SERVICE_WIN32_OWN_PROCESS, (uint)ServiceStart.SERVICE_AUTO_START, (uint)ServiceError.SERVICE_ERROR_NORMAL, "\"" + filePath + "\"", null, null, null, userName, password);
            // A zero handle means creation failed; the manager handle is closed on both paths.
            if (service != IntPtr.Zero)
            {
                logger.Debug("Created the service");
                CloseServiceHandle(service);
                CloseServiceHandle(hmanager);
                return true;
            }
            else
            {
                logger.Error("Failed to create the service");
                CloseServiceHandle(hmanager);
                return false;
            }
        }
        /// <summary>
        /// Matches the service name without regard to case, unlike StartService and StopService,
        /// which compare it exactly.
        /// </summary>
        public static bool ServiceExists()
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                foreach (ServiceController scTemp in scServices)
                {
                    if (scTemp.ServiceName.ToLower() == "AuthXADAgent".ToLower())
                    {
                        logger.Debug("service name:" + scTemp.ServiceName);
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                logger.Error("Exception in ServiceExists");
            }
            return false;
        }
        public static bool StartService()
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                foreach (ServiceController scTemp in scServices)
                {
                    if (scTemp.ServiceName == "AuthXADAgent")
                    {
                        // Start is called only when the service is not running, and true is
                        // returned as soon as the call returns, without waiting for the Running
                        // state.
                        if (scTemp.Status != ServiceControllerStatus.Running)
                        {
                            scTemp.Start();
                        }
                        logger.Trace("Started the service");
                        return true;
                    }
                }
                logger.Trace("Service not found");
                return false;
            }
            catch
            {
                logger.Error("Exception in StartService");
            }
            return false;
        }
        public static bool StopService()
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                foreach (ServiceController scTemp in scServices)
                {
                    if (scTemp.ServiceName == "AuthXADAgent")
                    {
                        // Stop only asks the service to stop and does not wait for Stopped; the
                        // caller waits a fixed delay after this before reconfiguring.
                        if (scTemp.Status == ServiceControllerStatus.Running)
                        {
                            scTemp.Stop();
                        }
                        logger.Trace("Stopped the service");
                        return true;
                    }
                }
                logger.Trace("Service not found");
                return false;
            }
            catch
            {
                logger.Error("Exception in StopService");
            }
            return false;
        }
        /// <summary>
        /// Returns true only when the manager and the service both opened and ChangeServiceConfig
        /// succeeded; serviceFilePath is not passed on, so the binary path is kept.
        /// </summary>
        public static bool ConfigureService(string serviceFilePath, string userName, string password)
        {
            bool bFunctionSucceeded = false;

            // Get a local handle to the service control
            // manager database by using the OpenSCManager
            // function and requesting all access rights.
            IntPtr hmanager = OpenSCManager(null, null, (uint)ScmAccess.SC_MANAGER_ALL_ACCESS);
            // Both handles are closed in reverse order of opening; the result stays false whenever
            // either handle could not be opened.
            if (hmanager != IntPtr.Zero)
            {
                // Need to acquire a service handle for the
                // service by using the OpenService function.
                IntPtr hservice = OpenService(hmanager, "AuthXADAgent", SERVICE_ALL_ACCESS);
                if (hservice != IntPtr.Zero)
                {
                    // SERVICE_NO_CHANGE for type, start and error control and null for the path,
                    // group, dependencies and display name leave those settings as they are, so
                    // only the logon account and password are replaced.
                    bFunctionSucceeded = ChangeServiceConfig(hservice, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, userName, password, null);

                    CloseServiceHandle(hservice);
                }
                CloseServiceHandle(hmanager);
            }

            return bFunctionSucceeded;
        }
    }
}
