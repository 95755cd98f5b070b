/*
 * Holds the plain data models and constants the service's Common class relies on. Workstation and
 * user shapes are what the batching code slices and serializes to JSON for the portal.
 * ApiResponseModel is the body that SendApiResponse posts. The ApiUrls paths are appended to the
 * ServerUrl value that Common reads through LdapDB.GetConfig with a ConfigValues key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MibeRen.ADUserMgmt.Service
{
    public class DBModel
    {
        public DBModel()
        { }

    }
    /// <summary>
    /// Element type of the DisabledWorkStation list, which WorkStationBatchProcess splits into
    /// batches of 50 before posting.
    /// </summary>
    public class WorkStation
    {
        public string MachineName { get; set; }
        public string GroupIdentifier { get; set; }
        public string ExternalId { get; set; }
        public long MaxUsn { get; set; }

    }
    public class SyncWorkStations
    {
        public List<WorkStation> NewMachineNames { get; set; }
        public List<WorkStation> RemovedMachineNames { get; set; }

    }
    public class UserInfoLite
    {
        public string CommonName { get; set; }
        public string onPremisesSamAccountName { get; set; }
        public string onPremisesDomainName { get; set; }
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Sid { get; set; }
        public bool IsAdministrator { get; set; }
        public string Email { get; set; }
        public string ExternalId { get; set; }
        public string MobilePhone { get; set; }
        public string ExtensionAttribute4 { get; set; }
        public string GroupIdentifier { get; set; }
        public bool AccountIsEnabled { get; set; }
        public string OtherMobile { get; set; }
        public string EmployeeId { get; set; }
        public long MaxUsn { get; set; }
    }
    public class UserInfoLites
    {
        public List<UserInfoLite> NewUserInfoLite { get; set; }
        public List<UserInfoLite> RemovedUserInfoLite { get; set; }
    }
    public class DuplicateUserInfo
    {
        public SignalRMessageHandler.ADGroup ADGroup { get; }
        public List<SignalRMessageHandler.ADUserInfo> ADAzureUsers { get; }
    }
    public class WorkStationModel
    {
        public SignalRMessageHandler.ADGroup ADGroups { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add computers without a null check.
        /// </summary>
        public List<SignalRMessageHandler.ADComputerInfo> aDComputerInfos { get; set; } = new List<SignalRMessageHandler.ADComputerInfo>();
    }
    /// <summary>
    /// The body that SendApiResponse posts: the handler's answer with the request's UniqueId.
    /// </summary>
    [Serializable]
    public readonly struct ApiResponseModel
    {
        /// <summary>
        /// Holds a string that is already text, so serializing the struct nests it as an escaped
        /// JSON string rather than as an object.
        /// </summary>
        public string Message { get; }
        public string UniqueId { get; }
        /// <summary>
        /// SendApiResponse fills this with the executing assembly's version.
        /// </summary>
        public string Version { get; }
        public int SyncStatus { get; }

        /// <summary>
        /// The properties are get-only, so System.Text.Json must use this constructor to
        /// deserialize; it matches parameters to properties by name, ignoring case.
        /// </summary>
        [JsonConstructor]
        public ApiResponseModel(string message, string uniqueId, string version, int syncStatus)
        {
            this.Message = message;
            this.UniqueId = uniqueId;
            this.Version = version;
            this.SyncStatus = syncStatus;
        }
    }
    public class Flags
    {
        public const string DeleteWorkStationMaxUSN = "DeletedWorkstation";
        public const string DeleteUserInfoMaxUSN = "DeletedUser";
        public const string DeleteGroupMaxUSN = "DeleteGroup";
        public const string DeleteOuMaxUSN = "DeleteOU";
    }
    public class Enums
    {
        /// <summary>
        /// Uses the same convention as the ResponseCode values that APIRequest returns: 0 means
        /// failure and 1 means success.
        /// </summary>
        public enum ADResponseStatus
        {
            Fail = 0,
            Success = 1,

        }
        public enum GroupType
        {
            WorkStation = 5,
            LDAPUser = 3,
        }
        public static class ResponseStatus
        {
            public const string Success = "Success";
            public const string UserError = "Exception While getting Users";
            public const string NoGroups = "No groups specified";
        }
        /// <summary>
        /// These are relative paths. APIRequest strips the leading slash and joins the path to
        /// ServerUrl with exactly one '/'. For example, "base/" and "ADJobs/AddLdapUsers" become
        /// "base/ADJobs/AddLdapUsers". SendApiResponse concatenates the two with no separator.
        /// </summary>
        public static class ApiUrls
        {
            public const string LdapUser = "ADJobs/AddLdapUsers";
            /// <summary>
            /// The portal's own path, spelling included.
            /// </summary>
            public const string LdapWorkStation = "ADJobs/AddUpdateWorkStaion";
            public const string LdapResponse = "ADJobs/LdapResponse";
        }
        /// <summary>
        /// The values are the keys for configuration lookups.
        /// </summary>
        public static class ConfigValues
        {
            public const string ServerUrl = "ServerUrl";
            public const string ApplicationId = "ApplicationId";
            public const string ApplicationKey = "ApplicationKey";



            public const string DeviceId = "DeviceId";
            public const string HostName = "HostName";
            public const string ServiceUserName = "serviceUserName";
            public const string ServicePassword = "servicePassword";
            public const string IsDisableService = "IsDisableService";
            public const string IsDebugEnabled = "IsDebugEnabled";
        }
        /// <summary>
        /// The values do not follow the declared order: Completed is 1 and InProgress is 2. Compare
        /// by name, not by position.
        /// </summary>
        public enum SyncStatus
        {
            Failed = 0,
            InProgress = 2,
            Completed = 1,
        }
        public enum ActionType
        {
            DisableService = 1,
            DebugEnabled = 2,
        }
    }


}
