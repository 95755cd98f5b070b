/*
 * Turns an integer command code and a JSON request string into a JSON reply by dispatching to one
 * of a set of static handlers. The constructor fills a map from ADUserMgmtCommands to handler
 * delegates. HandleCommand casts the incoming integer, looks it up and returns whatever that
 * handler serialises. Most handlers deserialise their request into one of the nested readonly
 * structs or classes, call the static LdapClient or LdapDB, and wrap the outcome in a reply with a
 * Code of 1 or 0 and a Status text. The handlers share only the static logger, the static
 * LdapClient and the NLog scope property that several of them push for correlation.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Text.Json;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// Only the handler map belongs to an instance. Every handler, the logger and the directory
    /// client are static, so separate instances dispatch to the same shared objects.
    /// </summary>
    public class SignalRMessageHandler
	{
        /// <summary>
        /// Base command envelope; Command carries an ADUserMgmtCommands value as an integer.
        /// </summary>
        [Serializable]
        public class GenericRequest
        {
            /// <summary>
            /// Command holds the raw integer of an ADUserMgmtCommands member, numbered as in the
            /// enum below, for example 12 for ResetPassword and 27 for GetComputers.
            /// </summary>
            public int Command { get; }
            public bool IsScheduleJob { get; }
            public string UniqueId { get; }
            /// <summary>
            /// Properties are get-only, so System.Text.Json builds these types only through the
            /// marked constructor, matching parameters to properties by name.
            /// </summary>
            [JsonConstructor]
            public GenericRequest(int command, bool isScheduleJob, string uniqueId)
            {
                this.Command = command;
                this.IsScheduleJob = isScheduleJob;
                this.UniqueId = uniqueId;
            }
        }

        /// <summary>
        /// UserRequest is the payload of CheckAccountEnabled, UnlockAccount, GetPasswordExpiry,
        /// IsAccountLocked and GetUserDetails. With default serializer options, JSON keys are
        /// matched to property names case-sensitively, so the key must be spelled UserName exactly.
        /// A key of userName, or no key at all, leaves UserName null, and that null is then passed
        /// on to LdapClient as it is.
        /// </summary>
        [Serializable]
        public readonly struct UserRequest
        {
            public string UserName { get; }

            [JsonConstructor]
            public UserRequest(string userName)
            {
                this.UserName = userName;
            }
        }

        /// <summary>
        /// Only CheckAccountEnabled sends this reply. System.Text.Json writes properties in
        /// declaration order, so the JSON reads Code, Enabled, Status. The [Serializable] marks on
        /// these types are not consulted by System.Text.Json.
        /// </summary>
        [Serializable]
        public readonly struct IsAccountEnabledResponse
        {
            public int Code { get; }
            public bool Enabled { get; }
            public string Status { get; }

            [JsonConstructor]
            public IsAccountEnabledResponse(int code, bool enabled, string status)
            {
                this.Code = code;
                this.Enabled = enabled;
                this.Status = status;
            }
        }

        /// <summary>
        /// Members before ResetPassword take implicit values counting from 0: Authenticate is 0,
        /// ChangePassword 1, EnableAccount 2, GetOUs 3, and so on up to IsAccountLocked at 10.
        /// Response (15) and Error (16) are numbered like commands but have no registered handler,
        /// so receiving either number produces the unsupported reply.
        /// </summary>
        [Serializable]
        public enum ADUserMgmtCommands
        {
            Authenticate,
            ChangePassword,
            EnableAccount,
            GetOUs,
            GetUsersByOusGroups,
            GetPasswordExpiry,
            GetUserDetails,
            GetUsersByOU,
            GetVersion,
            IsAccountEnabled,
            IsAccountLocked,
            /// <summary>
            /// ResetPassword is pinned to 12, so value 11 is skipped; every member after it is
            /// numbered from 12 upward (SetPasswordExpiry 13, UnlockAccount 14, and so on to
            /// UpdateSyncStatus 31), and the hub sends these integers, so reordering or inserting
            /// members changes the wire protocol.
            /// </summary>
            ResetPassword = 12,
            SetPasswordExpiry,
            UnlockAccount,
            Response,
            Error,
            GetGroupsByOU,
            GetUsersByGroup,
            GetDeletedOus,
            GetDeletedGroups,
            GetDeletedUsers,
            GetContainers,
            GetContainerComputers,
            GetContainerUsers,
            GetMsDsContainers,
            GetOUsNew,
            GetComputers,
            GetDeletedComputers,
            DeletedGroupUserComputers,
            EnableDisableAgent,
            UpdateSyncStatus
        }

        /// <summary>
        /// ChangePassword passes UserName, CurrentPassword and NewPassword to LdapClient and uses
        /// UniqueId only for log correlation. That handler logs no request text, so, unlike
        /// ResetPassword, it needs no masking.
        /// </summary>
        [Serializable]
        public readonly struct ChangePasswordRequest
        {
            public string UserName { get; }
            public string CurrentPassword { get; }
            public string NewPassword { get; }
            public string UniqueId { get; }

            [JsonConstructor]
            public ChangePasswordRequest(string userName, string currentPassword, string newPassword, string uniqueId)
            {
                this.UserName = userName;
                this.CurrentPassword = currentPassword;
                this.NewPassword = newPassword;
                this.UniqueId = uniqueId;
            }
        }

        /// <summary>
        /// HandleCommand also reuses this shape for its unsupported-command reply, so changing
        /// these fields changes that reply too.
        /// </summary>
        [Serializable]
        public readonly struct ChangePasswordResponse
        {
            public int Code { get; }
            public string Status { get; }

			[JsonConstructor]
			public ChangePasswordResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }

        /// <summary>
        /// EnableAccount deserialises this request and also logs the whole request, re-serialised,
        /// at Debug level.
        /// </summary>
        [Serializable]
        public readonly struct EnableAccountRequest
        {
            public string UserName { get; }
            /// <summary>
            /// Enable is text, not a bool; EnableAccount accepts only "true" or "false".
            /// </summary>
            public string Enable { get; }

            [JsonConstructor]
            public EnableAccountRequest(string userName, string enable)
            {
                this.UserName = userName;
                this.Enable = enable;
            }
        }

        /// <summary>
        /// Status is one of the fixed texts in EnableAccount, or the full exception text when that
        /// handler catches an exception.
        /// </summary>
        [Serializable]
        public readonly struct EnableAccountResponse
        {
            public int Code { get; }
            public string Status { get; }

			[JsonConstructor]
			public EnableAccountResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }
        /// <summary>
        /// GetUsersByOusGroups reads this request; the GetOUsNew command itself has no handler.
        /// Each entry of Group is queried separately within OrganisationUnit. Settings,
        /// OrganisationUnit and UniqueUserId are copied unchanged into the PostOUsResponse. Usn is
        /// adjusted for the directory queries and is also echoed back in the failure reply.
        /// </summary>
        [Serializable]
        public readonly struct GetOUsNewRequest
        {
            public List<string> Group { get; }
            public long Usn { get; }
            public string OrganisationUnit { get; }
            public ADSettings Settings { get; }
            public string UniqueUserId { get; }
            public string UniqueId { get; }

            [JsonConstructor]
            public GetOUsNewRequest(List<string> group, long usn, string organisationUnit, ADSettings settings, string uniqueUserId, string uniqueId)
            {
                this.Group = group;
                this.Usn = usn;
                this.OrganisationUnit = organisationUnit;
                this.Settings = settings;
                this.UniqueUserId = uniqueUserId;
                this.UniqueId = uniqueId;
            }
        }
        /// <summary>
        /// This reply shape holds OU, group and user lists plus a watermark. Because each OuData
        /// can hold further OuData, Ous can describe a whole tree.
        /// </summary>
        [Serializable]
        public readonly struct GetOUsNewResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<OuData> Ous { get; }
            public List<GroupData> Groups { get; }
            public List<UserInfo> Users { get; }
            public long Usn { get; }

            [JsonConstructor]
            public GetOUsNewResponse(int code, string status, List<OuData> ous, List<GroupData> groups, List<UserInfo> users, long usn)
            {
                this.Code = code;
                this.Status = status;
                this.Ous = ous;
                this.Groups = groups;
                this.Users = users;
                this.Usn = usn;
            }
        }


        /// <summary>
        /// GetOUs, GetDeletedOus, GetDeletedGroups, GetContainers, EnumContainerComputers,
        /// EnumContainerUsers, GetMsDsDeviceContainers and GetComputers all share this request, and
        /// each reads only some of its fields. Group serves as a name filter in GetOUs and
        /// GetContainers, as the container name in the two Enum handlers, and as the group in
        /// GetComputers.
        /// </summary>
        [Serializable]
        public readonly struct GetOUsRequest
        {
            public string Group { get; }
            public long Usn { get; }
            public string OrganisationUnit { get; }
            public string UniqueId { get; }

            [JsonConstructor]
            public GetOUsRequest(string group, long usn, string organisationUnit, string uniqueId)
            {
                this.Group = group;
                this.Usn = usn;
                this.OrganisationUnit = organisationUnit;
                this.UniqueId = uniqueId;
            }
        }
        /// <summary>
        /// OuData holds a List of itself in Ous. A struct may do this because List is a reference
        /// type, so the tree nests through references to any depth without making the struct's size
        /// recursive.
        /// </summary>
        [Serializable]
        public readonly struct OuData
        {
            public string Name { get; }
            public string Id { get; }
            public List<OuData> Ous { get; }
            public List<GroupData> Groups { get; }
            public List<UserInfo> Users { get; }

            [JsonConstructor]
            public OuData(string name, string id, List<OuData> ous, List<GroupData> groups, List<UserInfo> users)
            {
                this.Name = name;
                this.Id = id;
                this.Ous = ous;
                this.Groups = groups;
                this.Users = users;
            }
        }
        /// <summary>
        /// GroupData is a name and id pair with nothing else; OuData and GetOUsNewResponse hold
        /// lists of it.
        /// </summary>
        [Serializable]
        public readonly struct GroupData
        {
            public string Name { get; }
            public string Id { get; }

            [JsonConstructor]
            public GroupData(string name, string id)
            {
                this.Name = name;
                this.Id = id;
            }
        }
        /// <summary>
        /// The constructor takes usn before groups, while the properties declare Groups before Usn.
        /// The JsonConstructor binds parameters by name, so the order does not matter when reading.
        /// The written JSON follows property order: Code, Status, Ous, Groups, Usn.
        /// GetDeletedGroups puts group names into Ous, so Ous does not always hold OU paths.
        /// </summary>
        [Serializable]
        public readonly struct GetOUsResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<string> Ous { get; }
            public List<ADGroup> Groups { get; }
            public long Usn { get; }

            [JsonConstructor]
            public GetOUsResponse(int code, string status, List<string> ous, long usn, List<ADGroup> groups)
            {
                this.Code = code;
                this.Status = status;
                this.Ous = ous;
                this.Usn = usn;
                this.Groups = groups;
            }
        }
        /// <summary>
        /// GetUsersByOusGroups takes the reply watermark from the Usn of the first collected
        /// group's ADGroup. EnumComputerResponse carries a single ADGroup, not a list.
        /// </summary>
        [Serializable]
        public readonly struct ADGroup
        {
            public string GroupName { get; }
            public string GroupIdentifier { get; }
            public bool IsOu { get; }
            public string ParentOu { get; }
            public long Usn { get; }

            [JsonConstructor]
            public ADGroup(string groupName, string groupIdentifier, bool isOu, string parentOu, long usn)
            {
                this.GroupName = groupName;
                this.GroupIdentifier = groupIdentifier;
                this.IsOu = isOu;
                this.ParentOu = parentOu;
                this.Usn = usn;
            }
        }
        [Serializable]
        public readonly struct UserGroupsRequest
        {
            public List<string> Groups { get; }
            public long Usn { get; }


            [JsonConstructor]
            public UserGroupsRequest(List<string> groups, long usn)
            {
                this.Groups = groups;
                this.Usn = usn;
            }
        }

        [Serializable]
        public readonly struct GetOusByGroupResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<UserInfo> Users { get; }
            public long Usn { get; }

            [JsonConstructor]
            public GetOusByGroupResponse(int code, string status, List<UserInfo> users, long usn)
            {
                this.Code = code;
                this.Status = status;
                this.Users = users;
                this.Usn = usn;
            }
        }
        /// <summary>
        /// Only FillPasswordExpiryResponse builds this reply, and it sets at most one of Now and
        /// Never. System.Text.Json writes ExpiryDate in ISO 8601 form.
        /// </summary>
        [Serializable]
        public readonly struct GetPasswordExpiryResponse
        {
            public int Code { get; }
            public bool Now { get; }
            public bool Never { get; }
            public DateTime ExpiryDate { get; }
            public string Status { get; }

            [JsonConstructor]
            public GetPasswordExpiryResponse(int code, bool now, bool never, DateTime expiryDate, string status)
            {
                this.Code = code;
                this.Now = now;
                this.Never = never;
                this.ExpiryDate = expiryDate;
                this.Status = status;
            }
        }

        /// <summary>
        /// SetPasswordExpiry forwards Now and Never to LdapClient without checking them, so a
        /// request with both set to true reaches the directory call unchanged.
        /// </summary>
        [Serializable]
        public readonly struct PasswordExpiryRequest
        {
            public string UserName { get; }
            public bool Now { get; }
            public bool Never { get; }

            [JsonConstructor]
            public PasswordExpiryRequest(string userName, bool now, bool never)
            {
                this.UserName = userName;
                this.Now = now;
                this.Never = never;
            }
        }

        [Serializable]
        public readonly struct SetPasswordExpiryResponse
        {
            public int Code { get; }
            public string Status { get; }

			[JsonConstructor]
			public SetPasswordExpiryResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }

        /// <summary>
        /// ResetPassword masks NewPassword in every log line, and the masking depends on the JSON
        /// key being spelled exactly NewPassword.
        /// </summary>
        [Serializable]
        public readonly struct ResetPasswordRequest
        {
            public string UserName { get; }
            public string NewPassword { get; }
            public string UniqueId { get; }

            [JsonConstructor]
            public ResetPasswordRequest(string userName, string newPassword, string uniqueId)
            {
                this.UserName = userName;
                this.NewPassword = newPassword;
                this.UniqueId = uniqueId;
            }
        }

        /// <summary>
        /// Unlike most replies here, this one is a class. DeletedGroupUserComputers reuses it for
        /// its own Code/Status reply.
        /// </summary>
        [Serializable]
        public class ResetPasswordResponse
        {
            public int Code { get; }
            public string Status { get; }

			[JsonConstructor]
			public ResetPasswordResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }

        [Serializable]
        public readonly struct IsAccountLockedResponse
        {
            public int Code { get; }
            public bool Locked { get; }
            public string Status { get; }

			[JsonConstructor]
			public IsAccountLockedResponse(int code, bool locked, string status)
            {
                this.Code = code;
                this.Locked = locked;
                this.Status = status;
            }
        }

        [Serializable]
        public readonly struct UnlockAccountResponse
        {
            public int Code { get; }
            public string Status { get; }

			[JsonConstructor]
			public UnlockAccountResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }
        /// <summary>
        /// GetGroupsByOU passes Ou and Usn straight to LdapClient.GetGroupsByOU.
        /// </summary>
        [Serializable]
        public readonly struct GetUserRequest
        {
            public string Ou { get; }
            public long Usn { get; }

			[JsonConstructor]
			public GetUserRequest(string ou, long usn)
            {
                this.Ou = ou;
                this.Usn = usn;
            }
        }
        /// <summary>
        /// GetUsersByGroup hands only Group to LdapClient.GetUsersByGroup.
        /// </summary>
        [Serializable]
        public readonly struct GetUserByGroupRequest
        {
            public string Group { get; }
            public long Usn { get; }

            [JsonConstructor]
            public GetUserByGroupRequest(string group, long usn)
            {
                this.Group = group;
                this.Usn = usn;
            }
        }
        /// <summary>
        /// When GetUsersByGroup fails, UserList is null and Usn is 0. On success they hold the
        /// filled list and the server's highest committed USN.
        /// </summary>
        [Serializable]
        public readonly struct GetUserResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<UserInfo> UserList { get; }
            public long Usn { get; }

			[JsonConstructor]
			public GetUserResponse(int code, string status, List<UserInfo> userList, long usn)
			{
                this.Code = code;
                this.Status = status;
                this.UserList = userList;
                this.Usn = usn;
            }
        }

        /// <summary>
        /// GroupList follows the same rule for GetGroupsByOU: null with USN 0 on failure, the
        /// filled list and the highest committed USN on success.
        /// </summary>
        [Serializable]
        public readonly struct GetGroupsByOuResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<GroupInfo> GroupList { get; }
            public long Usn { get; }

            [JsonConstructor]
            public GetGroupsByOuResponse(int code, string status, List<GroupInfo> groupList, long usn)
            {
                this.Code = code;
                this.Status = status;
                this.GroupList = groupList;
                this.Usn = usn;
            }
        }

        /// <summary>
        /// GetUserDetails fills this reply from four separate lookups. Expiry is the text produced
        /// by GetPasswordExpiryType, not a date, and Code is always 1 there.
        /// </summary>
        [Serializable]
        public readonly struct UserDetailsResponse
        {
            public int Code { get; }
            public string Status { get; }
            public string UserName { get; }
            public bool Enabled { get; }
            public bool Locked { get; }
            public string Expiry { get; }
            public bool IsAdministrator { get; }

			[JsonConstructor]
			public UserDetailsResponse(int code, string status, string userName, bool enabled, bool locked, string expiry, bool isAdmin)
            {
                this.Code = code;
                this.Status = status;
                this.UserName = userName;
                this.Enabled = enabled;
                this.Locked = locked;
                this.Expiry = expiry;
                this.IsAdministrator = isAdmin;
            }
        }

        /// <summary>
        /// UserInfo is the user record in the GetUsersByGroup reply and in the user lists of OuData
        /// and GetOUsNewResponse.
        /// </summary>
        [Serializable]
        public readonly struct UserInfo
        {
            public string CommonName { get; }
            public string SamAccountName { get; }
            public string UserPrincipalName { get; }
            public string DisplayName { get; }
            public string FirstName { get; }
            public string LastName { get; }
            public string Sid { get; }
            public string GroupName { get; }
            public bool IsAdministrator { get; }
            public string Email { get; }
            public string ExtensionAttribute4 { get; }
            [JsonConstructor]
            public UserInfo(string commonName, string samAccountName, string userPrincipalName, string displayName, string firstName, string lastName, string sid, string groupName, bool isAdministrator, string email, string extensionAttribute4)
            {
                this.CommonName = commonName;
                this.SamAccountName = samAccountName;
                this.UserPrincipalName = userPrincipalName;
                this.DisplayName = displayName;
                this.FirstName = firstName;
                this.LastName = lastName;
                this.Sid = sid;
                this.GroupName = groupName;
                this.IsAdministrator = isAdministrator;
                this.Email = email;
                this.ExtensionAttribute4 = extensionAttribute4;
            }
        }

        /// <summary>
        /// LdapClient.GetGroupsByOU fills these group records. Each one carries its own Usn
        /// alongside the reply-level watermark.
        /// </summary>
        [Serializable]
        public readonly struct GroupInfo
        {
            public string Name { get; }
            public string SamAccountName { get; }
            public string DistinguishedName { get; }
            public string DisplayName { get; }
            public string ObjectCategory { get; }
            public string OU { get; }
            public string GroupIdentifier { get; }
            public long Usn { get; }

			[JsonConstructor]
			public GroupInfo(string name, string samAccountName, string distinguishedName, string displayName, string objectCategory, string ou, string groupIdentifier, long usn)
			{
                this.Name = name;
                this.SamAccountName = samAccountName;
                this.DistinguishedName = distinguishedName;                
                this.DisplayName = displayName;
                this.ObjectCategory = objectCategory;
                this.OU = ou;
                this.GroupIdentifier = groupIdentifier;
                this.Usn = usn;
            }
        }

        /// <summary>
        /// AuthenticateUser passes UserName and Password to LdapClient.Authenticate.
        /// </summary>
        [Serializable]
        public readonly struct AuthenticateRequest
        {
            public string UserName { get; }
            public string Password { get; }
            public string AgentName { get; }

            [JsonConstructor]
            public AuthenticateRequest(string userName, string password, string agentName)
            {
                this.UserName = userName;
                this.Password = password;

                this.AgentName = agentName;
            }
        }

        [Serializable]
        public readonly struct AuthenticateResponse
        {
            public int Code { get; }
            public string Status { get; }

            [JsonConstructor]
            public AuthenticateResponse(int code, string status)
            {
                this.Code = code;
                this.Status = status;
            }
        }
        /// <summary>
        /// The container handlers return ContainerInfo records; GetContainers filters them on Name
        /// only.
        /// </summary>
        [Serializable]
        public readonly struct ContainerInfo
        {
            public string Description { get; }
            public string InstanceType { get; }
            public string AdsPath { get; }
            public string CommonName { get; }
            public string DistinguishedName { get; }
            public string ObjectCategory { get; }
            public string Name { get; }

			[JsonConstructor]
			public ContainerInfo(string description, string instanceType, string adsPath, string cn, string dn, string objectCategory, string name)
            {
                this.Description = description;
                this.InstanceType = instanceType;
                this.AdsPath = adsPath;
                this.CommonName = cn;
                this.DistinguishedName = dn;
                this.ObjectCategory = objectCategory;
                this.Name = name;
            }
        }
        /// <summary>
        /// This is a mutable class rather than a readonly struct, so System.Text.Json builds it
        /// with the parameterless constructor and property setters instead of a marked constructor.
        /// </summary>
        public class ADComputerInfo
        {
            public string Description { get; set; }
            public string InstanceType { get; set; }
            public string AdsPath { get; set; }
            public string CommonName { get; set; }
            public string DistinguishedName { get; set; }
            public string ObjectCategory { get; set; }
            public string Name { get; set; }
            public string OperatingSystem { get; set; }
            public string OperatingSystemVersion { get; set; }
            public List<string> Groups { get; set; }
            public string ExternalId { get; set; }
            public long MaxUsn { get; set; }
        }
        /// <summary>
        /// GetContainersResponse and EnumContainerResponse differ only in the name of the list
        /// property, Containers versus Container, and that name becomes the JSON key. GetContainers
        /// uses the first type; the other container handlers use the second.
        /// </summary>
        [Serializable]
        public readonly struct GetContainersResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<ContainerInfo> Containers { get; }
            public long Usn { get; }

			[JsonConstructor]
			public GetContainersResponse(int code, string status, List<ContainerInfo> containers, long usn)
			{
                this.Code = code;
                this.Status = status;
                this.Containers = containers;
                this.Usn = usn;
            }
        }
        [Serializable]
        public readonly struct EnumContainerResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<ContainerInfo> Container { get; }
            public long Usn { get; }

			[JsonConstructor]
			public EnumContainerResponse(int code, string status, List<ContainerInfo> container, long usn)
			{
                this.Code = code;
                this.Status = status;
                this.Container = container;
                this.Usn = usn;
            }
        }
        /// <summary>
        /// This is a mutable class so that GetComputers can set UniqueId after LdapClient returns
        /// the result. A freshly constructed instance has null lists, Code 0 and a null Status.
        /// GetComputers returns exactly that when neither Group nor OrganisationUnit is set.
        /// </summary>
        public class EnumComputerResponse
        {
            public int Code { get; set; }
            public string Status { get; set; }
            public List<ADComputerInfo> Computers { get; set; }
            public List<string> RemovedComputers { get; set; }
            public List<WorkStation> DisabledWorkStation { get; set; }
            public ADGroup ADGroups { get; set; }
            public long Usn { get; set; }
            public string UniqueId { get; set; }
            public long BatchProcessStatusId { get; set; } 
        }
        /// <summary>
        /// PostOUsResponse is the reply of GetUsersByOusGroups. Every construction in this file
        /// sends Users as an empty list, UniqueId as an empty string and BatchProcessStatusId as 0,
        /// with the results carried in LdapGroupUser. BuildVersion is the executing assembly's
        /// version text.
        /// </summary>
        [Serializable]
        public readonly struct PostOUsResponse
        {
            public int Code { get; }
            public string Status { get; }
            public List<LdapGroupUser> LdapGroupUser { get; }
            public List<ADUserInfo> Users { get; }            
            public ADSettings Settings { get; }
            public string Domain { get; }
            public string OrganisationUnit { get; }
            public string UniqueUserId { get; }
            public long Usn { get; }
            public string UniqueId { get; }
            public string BuildVersion { get; }
            public long BatchProcessStatusId { get; }

            [JsonConstructor]
            public PostOUsResponse(int code, string status, List<LdapGroupUser> ldapGroupUser, List<ADUserInfo> users,  ADSettings settings,
                string domain, string organisationUnit, string uniqueUserId, long usn, string uniqueId, string buildVersion, long batchProcessStatusId)
            {
                this.Code = code;
                this.Status = status;
                this.LdapGroupUser = ldapGroupUser;
                this.Users = users;
                this.Settings = settings;
                this.Domain = domain;
                this.OrganisationUnit = organisationUnit;
                this.UniqueUserId = uniqueUserId;
                this.Usn = usn;
                this.UniqueId = uniqueId;
                this.BuildVersion = buildVersion;
                this.BatchProcessStatusId = batchProcessStatusId;
            }
        }
        /// <summary>
        /// LdapGroupUser is one group with three user lists. FinalUserResult receives and returns
        /// lists of these, and the OU branch of GetUsersByOusGroups appends OU entries to the same
        /// list.
        /// </summary>
        [Serializable]
        public readonly struct LdapGroupUser
        {
            public ADGroup ADGroup { get; }
            public List<ADUserInfo> ADAzureUsers { get; }
            public List<ADUserInfo> DeletedADAzureUsers { get; }
            public List<ADUserInfo> RemovedADAzureUsers { get; }

            [JsonConstructor]
            public LdapGroupUser(ADGroup adGroup, List<ADUserInfo> adAzureUsers, List<ADUserInfo> deletedADAzureUsers, List<ADUserInfo> removedADAzureUsers)
            {
                this.ADGroup = adGroup;
                this.ADAzureUsers = adAzureUsers;
                this.DeletedADAzureUsers = deletedADAzureUsers;
                this.RemovedADAzureUsers = removedADAzureUsers;
            }
        }
        /// <summary>
        /// GetUsersByOusGroups copies these flags from the request into the reply unchanged; no
        /// handler in this file reads them.
        /// </summary>
        [Serializable]
        public readonly struct ADSettings
        {
            public bool ManagerRequired { get; }
            public bool XTDeltaRequired { get; }
            public bool CareDeltaRequired { get; }
            public bool SignInBlocked { get; }
            public bool IsEmailSend { get; }

			[JsonConstructor]
			public ADSettings(bool managerRequired, bool xTDeltaRequired, bool careDeltaRequired, bool signInBlocked, bool isEmailSend)
			{
                this.ManagerRequired = managerRequired;
                this.XTDeltaRequired = xTDeltaRequired;
                this.CareDeltaRequired = careDeltaRequired;
                this.SignInBlocked = signInBlocked;
                this.IsEmailSend = isEmailSend;
            }
        }
        [Serializable]
        public readonly struct ADUserInfo
        {
            public string CommonName { get; }
            /// <summary>
            /// The JSON names differ from the property names here, so these two values are read and
            /// written as onPremisesSamAccountName and onPremisesDomainName.
            /// </summary>
            [JsonPropertyName("onPremisesSamAccountName")]
            public string SamAccountName { get; }
            [JsonPropertyName("onPremisesDomainName")]
            public string DomainName { get; }
            public string UserPrincipalName { get; }
            public string DisplayName { get; }
            public string GivenName { get; }
            public string Surname { get; }
            public string Sid { get; }
            public string GroupName { get; }
            public bool IsAdministrator { get; }
            public string Mail { get; }
            public string Id { get; }
            public string MobilePhone { get; }
            public string ExtensionAttribute4 { get; }
            public bool AccountEnabled { get; }
            public string OtherMobile { get; }
            public string EmployeeID { get; }
            public long MaxUsn { get; }

            [JsonConstructor]
            public ADUserInfo(string commonName, string samAccountName, string domainName, string userPrincipalName, string displayName, string givenName, string surName, string sid, string groupName, bool isAdministrator, string mail, string id, string mobilePhone, string extensionAttribute4, bool accountEnabled, string otherMobile, string employeeId, long maxUsn)
            {
                this.CommonName = commonName;
                this.SamAccountName = samAccountName;
                this.DomainName = domainName;
                this.UserPrincipalName = userPrincipalName;
                this.DisplayName = displayName;
                this.GivenName = givenName;
                this.Surname = surName;
                this.Sid = sid;
                this.GroupName = groupName;
                this.IsAdministrator = isAdministrator;
                this.Mail = mail;
                this.Id = id;
                this.MobilePhone = mobilePhone;
                this.ExtensionAttribute4 = extensionAttribute4;
                this.AccountEnabled = accountEnabled;
                this.OtherMobile = otherMobile;
                this.EmployeeID = employeeId;
                this.MaxUsn = maxUsn;
            }

        }
        [Serializable]
        public readonly struct ADUserGroupsRequest
        {
            public List<ADGroup> Groups { get; }
            public ADSettings Settings { get; }
            public string OrganisationUnit { get; }

			[JsonConstructor]
			public ADUserGroupsRequest(List<ADGroup> groups, ADSettings settings, string organisationUnit)
            {
                this.Groups = groups;
                this.Settings = settings;
                this.OrganisationUnit = organisationUnit;
            }
        }
        /// <summary>
        /// The whole request is passed to LdapDB.DeletedGroupUserComputers; the handler itself
        /// reads only UniqueId.
        /// </summary>
        [Serializable]
        public readonly struct DeleteGroupSQlRequest
        {
            public List<string> GroupIdentifierList { get; }
            public int GroupType { get; }
            public string Group { get; }
            public long Usn { get; }
            public string OrganisationUnit { get; }
            public string UniqueId { get; }

            [JsonConstructor]
            public DeleteGroupSQlRequest(List<string> groupIdentifierList, int groupType, string group, long usn, string organisationUnit, string uniqueId)
            {
                this.GroupIdentifierList = groupIdentifierList;
                this.GroupType = groupType;
                this.Group = group;
                this.Usn = usn;
                this.OrganisationUnit = organisationUnit;
                this.UniqueId = uniqueId;
            }
        }
        /// <summary>
        /// EnableDisableAgent acts only when AgentName equals the machine name, with both
        /// lowercased before the comparison.
        /// </summary>
        [Serializable]
        public readonly struct EnableDisableAgentRequest
        {
            public string AgentName { get; }
            /// <summary>
            /// IsEnabled is an integer flag where 1 means on; ActionType 1 targets the service
            /// switch and 2 targets debug logging.
            /// </summary>
            public int IsEnabled { get; }
            public string UniqueId { get; }
            public int ActionType { get; }

            [JsonConstructor]
            public EnableDisableAgentRequest(string agentName, int isEnabled, string uniqueId, int actionType)
            {
                this.AgentName = agentName;
                this.IsEnabled = isEnabled;
                this.UniqueId = uniqueId;
                this.ActionType = actionType;
            }
        }

        /// <summary>
        /// UpdateSyncStatus also uses this type as its reply. Its fields have setters, so handlers
        /// fill it with object initialisers.
        /// </summary>
        public class EnableDisableAgentResponse
        {
            public int Code { get; set; }
            public string Response { get; set; }
        }

        /// <summary>
        /// UpdateSyncStatus deserialises this type directly and hands it to LdapDB. JSON keys must
        /// match the property names exactly, and a missing key leaves 0 or null.
        /// </summary>
        public class BatchProcessStatus
        {
            public long BatchProcessStatusId { get; set; }
            /// <summary>
            /// Stored as an integer flag, not a bool.
            /// </summary>
            public int IsCompleted { get; set; }
            public string JsonValue { get; set; }
        }
        /// <summary>
        /// One logger is shared by all handlers, which are static and hold no per-request state
        /// apart from the NLog scope property.
        /// </summary>
        private static readonly NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        public static int PageSize { get; set; } 
        /// <summary>
        /// The directory client that every handler uses; the service start initialises it.
        /// </summary>
        public static LdapClient LdapClient { get; } = new LdapClient();

        /// <summary>
        /// Maps each command to its handler; filled once in the constructor, and a duplicate key
        /// there would throw and leave the map partly filled, which is only logged.
        /// </summary>
        private readonly Dictionary<ADUserMgmtCommands, MessageHandler> messageHandlers = new Dictionary<ADUserMgmtCommands, MessageHandler>();

        /// <summary>
        /// Commands not added here, such as GetUsersByOU, GetDeletedUsers, GetOUsNew and
        /// GetDeletedComputers, are answered as unsupported.
        /// </summary>
        public SignalRMessageHandler()
        {
            try
            {
                // Handler names do not always match the command name: IsAccountEnabled runs
                // CheckAccountEnabled, GetContainerComputers runs EnumContainerComputers,
                // GetContainerUsers runs EnumContainerUsers, and GetMsDsContainers runs
                // GetMsDsDeviceContainers.
                this.messageHandlers.Add(ADUserMgmtCommands.Authenticate, new MessageHandler(AuthenticateUser));
                this.messageHandlers.Add(ADUserMgmtCommands.ChangePassword, new MessageHandler(ChangePassword));
                this.messageHandlers.Add(ADUserMgmtCommands.EnableAccount, new MessageHandler(EnableAccount));
                this.messageHandlers.Add(ADUserMgmtCommands.GetOUs, new MessageHandler(GetOUs));
                this.messageHandlers.Add(ADUserMgmtCommands.GetUsersByOusGroups, new MessageHandler(GetUsersByOusGroups));
                this.messageHandlers.Add(ADUserMgmtCommands.GetPasswordExpiry, new MessageHandler(GetPasswordExpiry));
                this.messageHandlers.Add(ADUserMgmtCommands.GetUserDetails, new MessageHandler(GetUserDetails));
                this.messageHandlers.Add(ADUserMgmtCommands.GetVersion, new MessageHandler(GetVersion));
                this.messageHandlers.Add(ADUserMgmtCommands.IsAccountEnabled, new MessageHandler(CheckAccountEnabled));
                this.messageHandlers.Add(ADUserMgmtCommands.IsAccountLocked, new MessageHandler(IsAccountLocked));
                this.messageHandlers.Add(ADUserMgmtCommands.ResetPassword, new MessageHandler(ResetPassword));
                this.messageHandlers.Add(ADUserMgmtCommands.SetPasswordExpiry, new MessageHandler(SetPasswordExpiry));
                this.messageHandlers.Add(ADUserMgmtCommands.UnlockAccount, new MessageHandler(UnlockAccount));
                this.messageHandlers.Add(ADUserMgmtCommands.GetGroupsByOU, new MessageHandler(GetGroupsByOU));
                this.messageHandlers.Add(ADUserMgmtCommands.GetUsersByGroup, new MessageHandler(GetUsersByGroup));
                this.messageHandlers.Add(ADUserMgmtCommands.GetDeletedOus, new MessageHandler(GetDeletedOus));
                this.messageHandlers.Add(ADUserMgmtCommands.GetDeletedGroups, new MessageHandler(GetDeletedGroups));
                this.messageHandlers.Add(ADUserMgmtCommands.GetContainers, new MessageHandler(GetContainers));
                this.messageHandlers.Add(ADUserMgmtCommands.GetContainerComputers, new MessageHandler(EnumContainerComputers));
                this.messageHandlers.Add(ADUserMgmtCommands.GetContainerUsers, new MessageHandler(EnumContainerUsers));
                this.messageHandlers.Add(ADUserMgmtCommands.GetMsDsContainers, new MessageHandler(GetMsDsDeviceContainers));
                this.messageHandlers.Add(ADUserMgmtCommands.GetComputers, new MessageHandler(GetComputers));
                this.messageHandlers.Add(ADUserMgmtCommands.DeletedGroupUserComputers, new MessageHandler(DeletedGroupUserComputers));
                this.messageHandlers.Add(ADUserMgmtCommands.EnableDisableAgent, new MessageHandler(EnableDisableAgent));
                this.messageHandlers.Add(ADUserMgmtCommands.UpdateSyncStatus, new MessageHandler(UpdateSyncStatus));
            }
            catch (Exception ex)
            {
                // After a failure the instance is still created, and any command whose
                // registration did not run is later answered as unsupported.
                logger.Error(ex);
            }
        }

        
        /// <summary>
        /// UserName and Password are read using their exact-case JSON keys. A missing UserName is
        /// logged and passed on as null.
        /// </summary>
        private static string AuthenticateUser(string param)
        {
            // A null Password makes the length lookup below throw; there is no catch here, so the
            // exception reaches HandleCommand.
            AuthenticateRequest request = JsonSerializer.Deserialize<AuthenticateRequest>(param);
            // These trace messages name GetComputersByGroup although they bracket authentication,
            // so searches of the log for authentication will not find them.
            logger.Trace("UserName {0} Getting GetComputersByGroup Started..", request.UserName);
            // Only the password length is logged, never its value.
            logger.Debug("AuthenticateUser Request user:{0} password:{1}", request.UserName, request.Password.Length);
            // Only a bool comes back from the directory call, so the reply cannot say why
            // authentication failed.
            bool res = LdapClient.Authenticate(request.UserName, request.Password);
            // Code 1 and 0 map directly to the boolean result of the directory bind.
            string jsonResp = JsonSerializer.Serialize(new AuthenticateResponse((res ? 1 : 0), (res ? "Authenticated successfully" : "Unable to authenticate with AD")));
            logger.Debug("AuthenticateUser Request user:{0} response {1}", request.UserName, jsonResp);
            logger.Trace("UserName {0} Getting GetComputersByGroup Finished..", request.UserName);
            return jsonResp;
        }
        private static string GetVersion(string param)
        {
            // An assembly with no version yields an empty string rather than null.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        }

        private static string ResetPassword(string strResetPasswordRequest)
        {
            // Every path below assigns output: either from the directory result, or with the Code
            // 0 failure reply in the catch.
            ResetPasswordResponse output;
            // mask the password before logging
            string pattern = "\"NewPassword\":\"[^\"]*\"";
            // The regex only masks the exact form "NewPassword":"..." with no whitespace around
            // the colon; the masked copy is used for every log line while the original string is
            // the one deserialised.
            string maskedRequest = System.Text.RegularExpressions.Regex.Replace(strResetPasswordRequest, pattern, "\"NewPassword\":\"****\"");

            try
            {
                logger.Debug("ResetPassword request:{0}", maskedRequest);
                ResetPasswordRequest request = JsonSerializer.Deserialize<ResetPasswordRequest>(strResetPasswordRequest);
                logger.Trace("UniqueId {0} Getting ResetPassword Started..", request.UniqueId);
                // When the hub sends no UniqueId a fresh GUID is used, so log entries for this
                // call still share one correlation value.
                string uniqueId = !string.IsNullOrEmpty(request.UniqueId) ? request.UniqueId : Guid.NewGuid().ToString();
                // The pushed scope property is not disposed, so it is not removed when this
                // handler returns.
                NLog.ScopeContext.PushProperty("UniqueId", uniqueId);
                // A false result and an exception produce the same Code 0 text, so the reply
                // cannot tell them apart; only the log separates them.
                if (LdapClient.ResetPassword(request.UserName, request.NewPassword))
                {
                    output = new ResetPasswordResponse(1, "password reset successfully");
                }
                else
                {
                    output = new ResetPasswordResponse(0, "Failed to reset password");
                }
            }
            catch (Exception ex)
            {
                output = new ResetPasswordResponse(0, "Failed to reset password");
                logger.Error(ex, "Exception Getting ResetPassword Request {0}", maskedRequest);
               
            }

            return JsonSerializer.Serialize(output);
        }

        private static string ChangePassword(string strChangePasswordRequest)
        {
            // uniqueId starts empty so that the catch can still log it when deserialisation throws
            // before any id is known.
            string uniqueId = "";
            ChangePasswordResponse output;
            try
            {
                // Malformed JSON throws here and takes the catch path.
                ChangePasswordRequest request = JsonSerializer.Deserialize<ChangePasswordRequest>(strChangePasswordRequest);
                logger.Trace("UniqueId {0} Getting ChangePassword Started..", request.UniqueId);
                uniqueId = !string.IsNullOrEmpty(request.UniqueId) ? request.UniqueId : Guid.NewGuid().ToString();
                NLog.ScopeContext.PushProperty("UniqueId", uniqueId);
                // The enabled and locked checks run before the change, so a disabled or locked
                // account is reported with its own message instead of the generic LDAP error.
                if (!LdapClient.IsAccountEnabled(request.UserName))
                {
                    output = new ChangePasswordResponse(0, "Account is disabled");
                }
                else if (LdapClient.IsAccountLockedInAD(request.UserName))
                {
                    output = new ChangePasswordResponse(0, "Account is locked");
                }
                else
                {
                    string error = LdapClient.ChangePassword(request.UserName, request.CurrentPassword, request.NewPassword);
                    // LdapClient.ChangePassword signals success with a null or empty error string;
                    // any text is treated as failure and appended to the status.
                    if (string.IsNullOrEmpty(error))
                    {
                        output = new ChangePasswordResponse(1, "Success");
                    }
                    else
                    {
                        output = new ChangePasswordResponse(0, "Unable to change password. Error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the full exception text, including the stack trace, is returned
                // to the hub as the status.
                output = new ChangePasswordResponse(0, ex.ToString());
                logger.Error(ex, "exception UniqueId {0} Getting ChangePassword", uniqueId);
            }
            // The reply is serialised twice, once for the log and once for the return; both calls
            // produce the same text.
            logger.Debug("UniqueId {0} Getting ChangePassword response {1}", uniqueId, JsonSerializer.Serialize(output));
            return JsonSerializer.Serialize(output);
        }

        static string EnableAccount(string strEnableAccountRequest)
        {
            string userName = "";
            EnableAccountResponse output;
            try
            {
                EnableAccountRequest request = JsonSerializer.Deserialize<EnableAccountRequest>(strEnableAccountRequest);

                logger.Trace("UserName {0} Getting EnableAccount Started..", request.UserName);
                logger.Debug("UserName {0} Getting EnableAccount request {1}", request.UserName , JsonSerializer.Serialize(request));
                // userName is copied only after the request parses, so a parse failure logs an
                // empty name.
                userName = request.UserName;
                // Enable must be exactly the lowercase string "true" or "false"; any other casing
                // or value is answered as "Invalid Request", and a null Enable throws and is
                // caught below.
                if (request.Enable.Equals("true") || request.Enable.Equals("false"))
                {
                    bool enableFlag = false;
                    // Enable is compared again to choose the flag. "false" leaves enableFlag
                    // false, and the account is then disabled.
                    if (request.Enable.Equals("true"))
                    {
                        enableFlag = true;
                    }
                    if (LdapClient.EnableAccount(request.UserName, enableFlag))
                    {
                        output = new EnableAccountResponse(1, (enableFlag ? "user enabled successfully" : "user disabled successfully"));
                    }
                    else
                    {
                        output = new EnableAccountResponse(0, (enableFlag ? "Unable to enable user" : "Unable to disable user"));
                    }
                }
                else
                {
                    output = new EnableAccountResponse(0, "Invalid Request");
                }
            }
            catch (Exception ex)
            {
                output = new EnableAccountResponse(0, ex.ToString());
                logger.Error(ex, "Exception UserName {0} Getting EnableAccount", userName);
            }
            logger.Debug("UserName {0} Getting EnableAccount response {1}", userName, JsonSerializer.Serialize(output));
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// An empty or missing UserName still goes to LdapClient.IsAccountEnabled; this handler
        /// does no check of its own.
        /// </summary>
        static string CheckAccountEnabled(string request)
        {
            UserRequest message = JsonSerializer.Deserialize<UserRequest>(request);
            IsAccountEnabledResponse output;
            if (LdapClient.IsAccountEnabled(message.UserName))
            {
                // Both branches return Code 1 because the check itself succeeded; the account
                // state is carried only by Enabled.
                output = new IsAccountEnabledResponse(1, true, "enabled");
            }
            else
            {
                output = new IsAccountEnabledResponse(1, false, "disabled");
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// LdapClient.UnlockAccountInAD clears the lock, and its bool result alone picks Code 1 or
        /// 0.
        /// </summary>
        private static string UnlockAccount(string strUnlockRequest)
        {
            UserRequest request = JsonSerializer.Deserialize<UserRequest>(strUnlockRequest);
            UnlockAccountResponse output;
            if (LdapClient.UnlockAccountInAD(request.UserName))
            {
                output = new UnlockAccountResponse(1, "user unlocked successfully");
            }
            else
            {
                output = new UnlockAccountResponse(0, "Unable to unlock user");
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// Only GetPasswordExpiry calls this. GetPasswordExpiryType repeats the same year tests but
        /// produces text instead of a reply object.
        /// </summary>
        private static GetPasswordExpiryResponse FillPasswordExpiryResponse(DateTime? expiryDate)
		{
            GetPasswordExpiryResponse output;
            // A null date from the directory is reported as never expiring. Because the ExpiryDate
            // field is not nullable, the current UTC time is placed in it.
            if (expiryDate != null)
            {
                // The directory lookup signals special states through sentinel years: 1970 means
                // the password never expires and 1899 means the user must change it at next logon;
                // any other year is treated as a real expiry date.
                if (expiryDate?.Year == 1970)
                {
                    //password never expires
                    output = new GetPasswordExpiryResponse(1, false, true, (DateTime)expiryDate, "Password never expires");
                }
                else if (expiryDate?.Year == 1899)
                {
                    //user must change password at next logon
                    output = new GetPasswordExpiryResponse(1, true, false, (DateTime)expiryDate, "User must change password at next logon");
                }
                else
                {
                    // Both flags false marks a real expiry date, and ExpiryDate carries that date
                    // unchanged.
                    output = new GetPasswordExpiryResponse(1, false, false, (DateTime)expiryDate, "Password expiry is not null");
                }
            }
            else
            {
                //password never expires
                output = new GetPasswordExpiryResponse(1, false, true, DateTime.UtcNow, "Password never expires");
            }
            return output;
        }

		/// <summary>
		/// The directory result goes straight into FillPasswordExpiryResponse. Code is 1 in every
		/// outcome, so callers must read Now, Never and ExpiryDate.
		/// </summary>
		private static string GetPasswordExpiry(string request)
        {
            UserRequest message = JsonSerializer.Deserialize<UserRequest>(request);
            
            return JsonSerializer.Serialize(FillPasswordExpiryResponse(LdapClient.GetPasswordExpiryFromAD(message.UserName)));
        }

        /// <summary>
        /// Now and Never go to LdapClient.SetPasswordExpiry as given, and its bool result alone
        /// chooses Code 1 or 0.
        /// </summary>
        private static string SetPasswordExpiry(string strPasswordExpiry)
        {
            PasswordExpiryRequest request = JsonSerializer.Deserialize<PasswordExpiryRequest>(strPasswordExpiry);
            
            SetPasswordExpiryResponse output;
            if (LdapClient.SetPasswordExpiry(request.UserName, request.Now, request.Never))
            {
                output = new SetPasswordExpiryResponse(1, "password expiry set successfully");
            }
            else
            {
                output = new SetPasswordExpiryResponse(0, "Unable to reset password expiry");
            }
            return JsonSerializer.Serialize(output);
        }
        static string IsAccountLocked(string request)
        {
            UserRequest message = JsonSerializer.Deserialize<UserRequest>(request);
            
            IsAccountLockedResponse output;
            if (LdapClient.IsAccountLockedInAD(message.UserName))
            {
                // As with the enabled check, Code 1 means the lookup ran; the lock state is in
                // Locked.
                output = new IsAccountLockedResponse(1, true, "Account locked");
            }
            else
            {
                output = new IsAccountLockedResponse(1, false, "Account is not locked");
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// Builds a PostOUsResponse for either a group-filtered or an OU-wide sync. With groups and
        /// an OU, each usable group is queried inside that OU. With only an OU, the OU's group
        /// users and its own entries are gathered. Otherwise the prebuilt failure reply is
        /// returned. Exceptions in either query branch are logged, and the failure reply is sent.
        /// </summary>
        static string GetUsersByOusGroups(string request)
        {
            // This default is replaced by the failure reply below before it is ever used.
            PostOUsResponse output = new PostOUsResponse();
            // Deserialisation sits outside any try, so malformed JSON propagates to HandleCommand.
            GetOUsNewRequest ouRequest = JsonSerializer.Deserialize<GetOUsNewRequest>(request);
            // The stored USN is advanced by one so the next query starts after the last change
            // already seen; for example a stored 500 becomes 501.
            long usn = ouRequest.Usn + 1;
            // Any positive start value is then forced back to 0, so this path always queries from
            // the beginning; only a request Usn of -1 or lower leaves a non-positive value
            // unchanged.
            if (usn > 0)
            {
                usn = 0;
            }
            // Environment.UserDomainName is the domain of the account the service runs under, and
            // it is sent back as Domain in every reply from this handler.
            string domain = Environment.UserDomainName;
            // The failure response is built before any work so every return path, including the
            // invalid-request branch and both catch blocks, serialises a Code 0 "Failed" object
            // carrying the caller's Settings, OU and USN.
            output = new PostOUsResponse(0, "Failed", new List<LdapGroupUser>(), new List<ADUserInfo>(),
                ouRequest.Settings, domain, ouRequest.OrganisationUnit, ouRequest.UniqueUserId, ouRequest.Usn, "",
                Assembly.GetExecutingAssembly().GetName().Version.ToString(), 0);
            // The generated GUID only feeds the scope property. The log lines below print
            // UniqueUserId under the label UniqueId.
            string uniqueId = !string.IsNullOrEmpty(ouRequest.UniqueId) ? ouRequest.UniqueId : Guid.NewGuid().ToString();
            NLog.ScopeContext.PushProperty("UniqueId", uniqueId);
            logger.Trace("UniqueId {0} GetUsersByOusGroups Started..", ouRequest.UniqueUserId);
            logger.Debug("UniqueId {0} GetUsersByOusGroups Request {1}", ouRequest.UniqueUserId, request);

            // A non-empty Group list only takes effect together with an OrganisationUnit; a Group
            // list without an OU falls through to the invalid-request reply.
            if (ouRequest.Group != null && ouRequest.Group.Count > 0 && !string.IsNullOrEmpty(ouRequest.OrganisationUnit))
            {
                try
                {
                    logger.Trace("UniqueId {0} GetUsersByOusGroups Inside Group level filter", ouRequest.UniqueUserId);
                    List<LdapGroupUser> lstLdapGroupUser = new List<LdapGroupUser>();
                    foreach (string group in ouRequest.Group)
                    {
                        logger.Debug("UniqueId {0} GetUsersByOusGroups Inside Group loop level groupname {1} started", ouRequest.UniqueUserId, group);
                        // Empty group names and any group whose name contains "synconlyou" are
                        // skipped; the match is case-sensitive.
                        if (!string.IsNullOrEmpty(group) && !group.Contains("synconlyou"))
                        {
                            // Results from all groups are concatenated in request order before
                            // FinalUserResult sees them.
                            lstLdapGroupUser.AddRange(LdapClient.GetGroupsByGroup(group, ouRequest.OrganisationUnit, usn));
                            logger.Trace("UniqueId {0} GetUsersByOusGroups Inside getOUsResponse groupname {1} Finished", ouRequest.UniqueUserId, group);
                        }
                    }
                    // FinalUserResult receives the request's original Usn, not the adjusted start
                    // value. For a request Usn of 500, the queries use 0 and this call gets 500.
                    List<LdapGroupUser>  lstOUsgroup = LdapClient.FinalUserResult(lstLdapGroupUser, ouRequest.Usn);
                    // The returned USN is taken from the first group's ADGroup when any groups
                    // were collected, otherwise the request's own USN is echoed back unchanged.
                    output = new PostOUsResponse
                    (1, "Sucess", lstOUsgroup, new List<ADUserInfo>(),
                                       ouRequest.Settings, domain, ouRequest.OrganisationUnit, ouRequest.UniqueUserId, (lstLdapGroupUser != null && lstLdapGroupUser.Count > 0 ? lstLdapGroupUser[0].ADGroup.Usn : ouRequest.Usn), "", Assembly.GetExecutingAssembly().GetName().Version.ToString(), 0);
                }
                catch (Exception ex)
                {
                    // On an exception, output keeps the failure reply built earlier, so the hub
                    // receives Code 0 with the request's Usn.
                    logger.Error(ex ,"UniqueId {0} GetUsersByOusGroups exception",ouRequest.UniqueUserId);
                }
              
                logger.Debug("UniqueId {0} GetUsersByOusGroups response {1}", ouRequest.UniqueUserId, JsonSerializer.Serialize(output));
                return JsonSerializer.Serialize(output);
            }
            else if (!string.IsNullOrEmpty(ouRequest.OrganisationUnit))
            {
                try
                {
                    logger.Trace("UniqueId {0} GetUsersByOusGroups Inside OrganisationUnit ouRequest.OrganisationUnit {1} Started", ouRequest.UniqueUserId, ouRequest.OrganisationUnit);
                    List<LdapGroupUser> lstLdapGroupUser =  LdapClient.GetLdapGroupUsers(ouRequest.OrganisationUnit, usn);
                    // OU-level results are appended after the group-user list, so FinalUserResult
                    // sees groups first and OU entries last.
                    lstLdapGroupUser.AddRange(LdapClient.GetOuInfo(ouRequest.OrganisationUnit, usn));
                    // As in the group branch, FinalUserResult receives the request's original Usn
                    // rather than the adjusted query start.
                    List<LdapGroupUser> lstOUsgroup = LdapClient.FinalUserResult(lstLdapGroupUser, ouRequest.Usn);
                    logger.Trace("UniqueId {0} GetUsersByOusGroups Inside OrganisationUnit ouRequest.OrganisationUnit {1} finished", ouRequest.UniqueUserId, ouRequest.OrganisationUnit);
                    // Unlike the group branch, this branch reports the server's highest committed
                    // USN as the new watermark.
                    output = new PostOUsResponse(1, "Sucess", lstOUsgroup, new List<ADUserInfo>(), ouRequest.Settings, domain, ouRequest.OrganisationUnit, ouRequest.UniqueUserId, LdapClient.GetHighestCommittedUSN(), "", Assembly.GetExecutingAssembly().GetName().Version.ToString(), 0);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Exception GetUsersByOusGroups OrganisationUnit {0}", ouRequest.OrganisationUnit);
                }
                logger.Debug("UniqueId {0} GetUsersByOusGroups response {1}", ouRequest.UniqueUserId, JsonSerializer.Serialize(output));
                return JsonSerializer.Serialize(output);

            }
            else
            {
                // This branch is reached whenever OrganisationUnit is empty, whatever Group holds,
                // and it returns the prebuilt Code 0 reply.
                logger.Debug("UniqueId {0} GetUsersByOusGroups invalid request response {1}", ouRequest.UniqueUserId, JsonSerializer.Serialize(output));
                return JsonSerializer.Serialize(output);
            }
        }
        /// <summary>
        /// There is no try/catch here. LdapClient.GetOUs receives the request Usn directly, unlike
        /// GetUsersByOusGroups, which adjusts it first.
        /// </summary>
        static string GetOUs(string request)
        {
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            // Each OU path is filtered with a case-insensitive substring match; Group takes
            // priority over OrganisationUnit, and when both are empty every OU is returned.
            List<string> lstOus = LdapClient.GetOUs(message.Usn);
            List<string> ous = new List<string>();
            // For example, a Group of "Sales" keeps a path containing "OU=SalesTeam", because both
            // sides are lowercased before the substring test.
            foreach (string ou in lstOus)
            {
                if (!string.IsNullOrEmpty(message.Group))
                {
                    if (ou.ToLower().Contains(message.Group.ToLower()))
                    {
                        ous.Add(ou);
                    }
                }
                else if (!string.IsNullOrEmpty(message.OrganisationUnit))
                {
                    if (ou.ToLower().Contains(message.OrganisationUnit.ToLower()))
                    {
                        ous.Add(ou);
                    }
                }
                else
                {
                    ous.Add(ou);
                }
            }
            // The reply's Usn is the server's highest committed USN, read after the OU list has
            // been fetched.
            long usn = LdapClient.GetHighestCommittedUSN();
            // Groups is always null in this response; only the OU paths are sent.
            return JsonSerializer.Serialize(new GetOUsResponse(1, "Success", ous, usn, null));
        }

        static string GetGroupsByOU(string request)
        {
            GetUserRequest message = JsonSerializer.Deserialize<GetUserRequest>(request);
            
            GetGroupsByOuResponse output;
            List<GroupInfo> lstGroupResults = new List<GroupInfo>();
            // The list is filled through the ref argument and is only used when the call reports
            // success; on failure the response carries a null list and USN 0.
            if (LdapClient.GetGroupsByOU(message.Ou, message.Usn, ref lstGroupResults))
            {
                output = new GetGroupsByOuResponse(1, "Success", lstGroupResults, LdapClient.GetHighestCommittedUSN());
            }
            else
            {
                // A failed lookup returns USN 0 so the caller does not advance its watermark.
                output = new GetGroupsByOuResponse(0, "Failed to get the group list", null, 0);
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// This follows the same success and failure pattern as GetGroupsByOU, with the user list
        /// filled through ref.
        /// </summary>
        static string GetUsersByGroup(string request)
        {
            GetUserByGroupRequest message = JsonSerializer.Deserialize<GetUserByGroupRequest>(request);
            
            GetUserResponse output;
            List<UserInfo> lstUserResults = new List<UserInfo>();
            if (LdapClient.GetUsersByGroup(message.Group, ref lstUserResults))
            {
                output = new GetUserResponse(1, "Success", lstUserResults, LdapClient.GetHighestCommittedUSN());
            }
            else
            {
                output = new GetUserResponse(0, "Failed to get the user list", null, 0);
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// Only GetUserDetails uses this. It makes its own directory call, separate from the one in
        /// GetPasswordExpiry.
        /// </summary>
        static string GetPasswordExpiryType(string userName)
        {
            // The default text covers a null expiry, matching FillPasswordExpiryResponse, which
            // also treats null as never expiring.
            string result = "Password never expires";
            var expiryDate = LdapClient.GetPasswordExpiryFromAD(userName);
            if (expiryDate != null)
            {
                //password never expires
                if (expiryDate?.Year == 1970)
                {
                    result = "Password never expires";
                }
                //user must change password at next logon
                else if (expiryDate?.Year == 1899)
                {
                    result = "User must change password at next logon";
                }
                else
                {
                    // Here the real date is appended as text, unlike GetPasswordExpiry, which
                    // returns it as a DateTime field.
                    result = "Password expiry is not null " + expiryDate.ToString();
                }
            }

            return result;
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the directory is queried for enabled, locked,
        /// expiry and admin status in that order: four calls per request. There is no try/catch
        /// here.
        /// </summary>
        static string GetUserDetails(string strUserInfo)
        {
            UserRequest request = JsonSerializer.Deserialize<UserRequest>(strUserInfo);
            
            return JsonSerializer.Serialize(new UserDetailsResponse(1, "Success", request.UserName,
                LdapClient.IsAccountEnabled(request.UserName), LdapClient.IsAccountLockedInAD(request.UserName),
                GetPasswordExpiryType(request.UserName), LdapClient.IsUserAnAdmin(request.UserName)));
        }

        /// <summary>
        /// The deleted OU list is returned as it is, with Code 1; no filter from Group or
        /// OrganisationUnit is applied.
        /// </summary>
        static string GetDeletedOus(string request)
        {
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            List<string> ous = LdapClient.GetDeletedOus(message.Usn);
            long usn = LdapClient.GetHighestCommittedUSN();
            return JsonSerializer.Serialize(new GetOUsResponse(1, "Success", ous, usn, null));
        }
        /// <summary>
        /// The list is filled through ref, and its names go out in the Ous field. Code is 1
        /// whatever LdapClient.GetDeletedGroups reports.
        /// </summary>
        static string GetDeletedGroups(string request)
        {
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            List<string> groups = new List<string>();
            LdapClient.GetDeletedGroups(message.Usn, ref groups);
            return JsonSerializer.Serialize(new GetOUsResponse(1, "Success", groups, LdapClient.GetHighestCommittedUSN(), null));
        }
        static string GetContainers(string request)
        {
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            List<ContainerInfo> lstContainers = LdapClient.GetContainers(message.Usn);
            List<ContainerInfo> containers = new List<ContainerInfo>();
            foreach (ContainerInfo container in lstContainers)
            {
                // Only the Group field filters containers here, by case-insensitive substring of
                // the container Name; OrganisationUnit is ignored.
                if (!string.IsNullOrEmpty(message.Group))
                {
                    if (container.Name.ToLower().Contains(message.Group.ToLower()))
                    {
                        containers.Add(container);
                    }
                }
                else
                {
                    containers.Add(container);
                }
            }
            long usn = LdapClient.GetHighestCommittedUSN();
            return JsonSerializer.Serialize(new GetContainersResponse(1, "Success", containers, usn));
        }
        /// <summary>
        /// The start value passed is 0, so the whole container is listed on every call, whatever
        /// Usn the request holds.
        /// </summary>
        static string EnumContainerComputers(string request)
        {
            // Request param group contains the container name
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            var lstContainers = LdapClient.GetContainerComputers(message.Group, 0);
            long usn = LdapClient.GetHighestCommittedUSN();
            return JsonSerializer.Serialize(new EnumContainerResponse(1, "Success", lstContainers, usn));
        }
        /// <summary>
        /// This works like EnumContainerComputers but lists users, and it also starts from 0.
        /// </summary>
        static string EnumContainerUsers(string request)
        {
            // Request param group contains the container name
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            var lstContainers = LdapClient.GetContainerUsers(message.Group, 0);
            long usn = LdapClient.GetHighestCommittedUSN();
            return JsonSerializer.Serialize(new EnumContainerResponse(1, "Success", lstContainers, usn));
        }

        /// <summary>
        /// Unlike the two Enum handlers, this one passes the request Usn through to LdapClient.
        /// </summary>
        static string GetMsDsDeviceContainers(string request)
        {
            GetOUsRequest message = JsonSerializer.Deserialize<GetOUsRequest>(request);
            
            var lstContainers = LdapClient.GetMsDsDeviceContainers(message.Usn);
            long usn = LdapClient.GetHighestCommittedUSN();
            return JsonSerializer.Serialize(new EnumContainerResponse(1, "Success", lstContainers, usn));
        }

        /// <summary>
        /// Builds an EnumComputerResponse for a group or an OU, and deletes local records of
        /// computers removed from the group before replying. All work after deserialisation runs
        /// inside a try, so a failure still returns whatever output held at that moment.
        /// </summary>
        static string GetComputers(string request)
        {
            // usn stays 0 unless the group branch raises it.
            long usn = 0;
            EnumComputerResponse output = new EnumComputerResponse();
            GetOUsRequest ouRequest = JsonSerializer.Deserialize<GetOUsRequest>(request);
            logger.Trace("UniqueId {0} Getting GetComputers Called..", ouRequest.UniqueId);
            logger.Debug("UniqueId {0} Getting GetComputers from request: {1}", ouRequest.UniqueId, request);
            // The GUID fallback only feeds the scope property; the log lines above and the reply
            // use the raw request value.
            string uniqueId = !string.IsNullOrEmpty(ouRequest.UniqueId) ? ouRequest.UniqueId : Guid.NewGuid().ToString();
            NLog.ScopeContext.PushProperty("UniqueId", uniqueId);
            List<string> missingComputers = null;
            try
            {
                // Group takes priority over OrganisationUnit; with neither set, output stays the
                // empty default and its null lists make the count log below throw, which is caught
                // and still returns that default.
                if (!string.IsNullOrEmpty(ouRequest.Group)) // Computers
                {
                    // A non-positive request USN leaves the start at 0 for a full scan; otherwise
                    // the scan starts one past the last USN seen, for example 500 gives 501.
                    if (ouRequest.Usn > 0)
                    {
                        usn = ouRequest.Usn + 1;
                    }
                    logger.Debug("UniqueId {0} Getting GetComputersByGroup Started..", ouRequest.UniqueId);
                    // OrganisationUnit is passed along with Group, so both scope the group query.
                    output = LdapClient.GetComputersByGroup(ouRequest.OrganisationUnit, ouRequest.Group, usn);
                    logger.Debug("UniqueId {0} Getting GetComputersByGroup Finished..", ouRequest.UniqueId);
                    missingComputers = output.RemovedComputers;
                }
                else if (!string.IsNullOrEmpty(ouRequest.OrganisationUnit))// OU
                {
                    logger.Debug("UniqueId {0} OrganisationUnit {1} Getting GetComputersByGroup Started GetComputersByOu..", ouRequest.UniqueId, ouRequest.OrganisationUnit);
                    // The OU branch always scans from USN 0 and never collects removed computers,
                    // so the local deletion step below only runs for group requests.
                    output = LdapClient.GetComputersByOu(ouRequest.OrganisationUnit, 0, ouRequest.UniqueId);
                }
                if (missingComputers != null && missingComputers.Count > 0)
                {
                    logger.Debug("UniqueId {0} Getting DeleteWorkStationMissingRecords Started..", ouRequest.UniqueId);
                    logger.Debug("UniqueId {0} Calling missingRecords user Count {1} groupIdentifier {2}", ouRequest.UniqueId, missingComputers.Count, ouRequest.Group);
                    // Computers reported as removed from the group are deleted from the local
                    // store before replying, scoped to that group.
                    LdapDB.DeleteWorkStationMissingRecords(missingComputers, ouRequest.Group);
                    logger.Debug("UniqueId {0} Getting DeleteWorkStationMissingRecords Finished..", ouRequest.UniqueId);
                }
                // The request's UniqueId, possibly empty, is echoed back rather than the generated
                // GUID used for logging.
                output.UniqueId = ouRequest.UniqueId;
                // This log line dereferences all three lists, so a result with any of them null
                // throws here and is caught.
                logger.Info("UniqueId {0} Getting GetComputers from Computer Count {1} DisabledWorkStation Count {2} RemovedComputers Count {3}", ouRequest.UniqueId, output.Computers.Count, output.DisabledWorkStation.Count, output.RemovedComputers.Count);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UniqueId {0} Exception GetComputers", ouRequest.UniqueId);
            }
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// The parsed DeleteGroupSQlRequest is forwarded to a new LdapDB instance, and a true
        /// result gives Code 1. Parse errors and database errors both produce the same Code 0
        /// reply.
        /// </summary>
        static string DeletedGroupUserComputers(string request)
        {
            // uniqueId starts empty so the catch can log it even when parsing fails.
            string uniqueId = "";
            // The reset-password response type is reused because it has the same Code/Status shape
            // the hub expects.
            ResetPasswordResponse output;
            try
            {
                DeleteGroupSQlRequest deleteRequest = JsonSerializer.Deserialize<DeleteGroupSQlRequest>(request);

                logger.Trace("UniqueId {0} DeletedGroupUserComputers Started..", deleteRequest.UniqueId);
                logger.Debug("UniqueId {0} DeletedGroupUserComputers from request: {1}", deleteRequest.UniqueId, request);
                string uniqueIdtemp = !string.IsNullOrEmpty(deleteRequest.UniqueId) ? deleteRequest.UniqueId : Guid.NewGuid().ToString();
                NLog.ScopeContext.PushProperty("UniqueId", uniqueIdtemp);
                // The id used in the later log lines is the raw request value, possibly empty, not
                // the fallback GUID.
                uniqueId = deleteRequest.UniqueId;
                // A new LdapDB is created for this call, while the other handlers call LdapDB's
                // static methods.
                if (new LdapDB().DeletedGroupUserComputers(deleteRequest))
                {
                    output = new ResetPasswordResponse(1, "Deleted successfully");
                }
                else
                {
                    output = new ResetPasswordResponse(0, "Failed to Deleted");
                }
            }
            catch (Exception ex)
            {
                output = new ResetPasswordResponse(0, "Failed to Deleted");
                logger.Error(ex, "UniqueId {0} Exception DeletedGroupUserComputers from request: {1}", uniqueId, request);
         
            }
            logger.Debug("UniqueId {0} DeletedGroupUserComputers from response: {1}", uniqueId, JsonSerializer.Serialize(output));
            return JsonSerializer.Serialize(output);
        }

        /// <summary>
        /// Any positive return from InsertupdateBatchProcessStatus counts as success: a return of 1
        /// gives Code 1, while 0 or a negative value gives Code 0.
        /// </summary>
        private static string UpdateSyncStatus(string request)
        {
            EnableDisableAgentResponse response;
            // This handler has no try/catch, so malformed JSON or a database error propagates to
            // HandleCommand.
            BatchProcessStatus batchProcessStatus = JsonSerializer.Deserialize<BatchProcessStatus>(request);
            //Update the sync process status
            if (LdapDB.InsertupdateBatchProcessStatus(batchProcessStatus) > 0)
            {
                response = new EnableDisableAgentResponse() { Code = 1, Response = "Status updated" };
            }
            else
            {
                response = new EnableDisableAgentResponse() { Code = 0, Response = "Failed to update status" };
            }
           return JsonSerializer.Serialize(response);

        }
        /// <summary>
        /// Changes one agent setting on this machine. It stores the flag in local config, applies
        /// it at runtime, starts a background status report and replies Code 1. An unknown action
        /// type or another machine's name gives Code 0.
        /// </summary>
        private static string EnableDisableAgent(string request)
        {
            // Because the reply starts as the failure reply, an exception anywhere in the try
            // returns Code 0 with this text.
            EnableDisableAgentResponse response = new EnableDisableAgentResponse() { Code = 0, Response = "Failed to response" };
            string uniqueId = string.Empty;
            try
            {
                EnableDisableAgentRequest enableDisableAgentRequest = JsonSerializer.Deserialize<EnableDisableAgentRequest>(request);
                logger.Trace("UniqueId {0} EnableDisableAgent Called", enableDisableAgentRequest.UniqueId);
                logger.Debug("UniqueId {0} Getting EnableDisableAgent from request: {1}", enableDisableAgentRequest.UniqueId, request);
                string uniqueIdtemp = !string.IsNullOrEmpty(enableDisableAgentRequest.UniqueId) ? enableDisableAgentRequest.UniqueId : Guid.NewGuid().ToString();
                NLog.ScopeContext.PushProperty("UniqueId", uniqueIdtemp);
                uniqueId = enableDisableAgentRequest.UniqueId;
                // Validate the request is meant for this agent
                if (enableDisableAgentRequest.AgentName.ToLower() == Environment.MachineName.ToLower())
                {
                    string configName = string.Empty;
                    // ActionType 1 stores the IsDisableService flag and 2 stores IsDebugEnabled;
                    // any other value stores nothing and returns Code 0.
                    if (enableDisableAgentRequest.ActionType == (int)Enums.ActionType.DisableService)
                    {
                        configName = Enums.ConfigValues.IsDisableService;
                    }
                    else if (enableDisableAgentRequest.ActionType == (int)Enums.ActionType.DebugEnabled)
                    {
                        configName = Enums.ConfigValues.IsDebugEnabled;
                    }
                    else
                    {
                        logger.Trace("Invalid action type");
                    }
                    logger.Trace("UniqueId {0} Getting EnableDisableAgent configName {1}", enableDisableAgentRequest.UniqueId, configName);

                    if (!string.IsNullOrEmpty(configName))
                    {
                        logger.Debug("UniqueId {0} Getting InsertupdateConfig Started..", enableDisableAgentRequest.UniqueId);
                        // IsEnabled is written to config as its integer text, for example "1" or
                        // "0", before the runtime change is applied.
                        LdapDB.InsertupdateConfig(configName, enableDisableAgentRequest.IsEnabled.ToString());
                        if (enableDisableAgentRequest.ActionType == (int)Enums.ActionType.DebugEnabled)
                        {
                            // Any IsEnabled other than 1, such as 0 or 2, takes the disable path.
                            if (enableDisableAgentRequest.IsEnabled == 1)
                            {
                                // Debug logging is toggled on every configured rule at once, and
                                // ReconfigExistingLoggers is required so loggers already created
                                // pick up the change.
                                foreach (var rule in LogManager.Configuration.LoggingRules)
                                {
                                    rule.EnableLoggingForLevel(LogLevel.Debug);
                                }
                                LogManager.ReconfigExistingLoggers();
                            }
                            else
                            {
                                foreach (var rule in LogManager.Configuration.LoggingRules)
                                {
                                    rule.DisableLoggingForLevel(LogLevel.Debug);
                                }
                                LogManager.ReconfigExistingLoggers();
                            }
                            // When debug has just been switched off this line is itself filtered
                            // out.
                            logger.Debug("UniqueId {0} Getting InsertupdateConfig Finished..", enableDisableAgentRequest.UniqueId);
                        }
                        else if (enableDisableAgentRequest.ActionType == (int)Enums.ActionType.DisableService)
                        {
                            // For DisableService, a value other than 1 still stores the flag but
                            // leaves the tables untouched.
                            if (enableDisableAgentRequest.IsEnabled == 1)
                            {
                                logger.Debug("UniqueId {0} Getting DropTableWhileSwithAgent Started..", enableDisableAgentRequest.UniqueId);
                                // Setting the disable flag to 1 drops the local tables and
                                // recreates them empty, so all locally stored sync state is
                                // discarded.
                                LdapDB.DropTableWhileSwitchAgent();
                                // CreateTable runs straight after the drop, so the tables exist
                                // again before the reply is built.
                                LdapDB.CreateTable();
                                logger.Debug("UniqueId {0} Getting DropTableWhileSwithAgent Finished..", enableDisableAgentRequest.UniqueId);
                            }
                        }
                        // The status report to the hub runs in the background and is not awaited,
                        // so this reply is sent before it completes and its failures are not
                        // observed here.
                        _ = Task.Run(() =>
                           {
                               return new SignalRClient().UpdateAgentStatus();
                           });
                        // Code 1 is sent once the config write and the runtime change return,
                        // independent of the background status report.
                        response = new EnableDisableAgentResponse() { Code = 1, Response = "Config updated" };
                    }
                    else
                    {
                        response = new EnableDisableAgentResponse() { Code = 0, Response = "Failed to update the Command agent request" };
                    }
                    // The same reply is logged at both Trace and Debug level.
                    logger.Trace("UniqueId {0} EnableDisableAgent Response {1}", enableDisableAgentRequest.UniqueId, JsonSerializer.Serialize(response));
                    logger.Debug("UniqueId {0} EnableDisableAgent Response {1}", enableDisableAgentRequest.UniqueId, JsonSerializer.Serialize(response));
                }
                else
                {
                    logger.Trace("UniqueId {0} EnableDisableAgent Request Agent is not matched", enableDisableAgentRequest.UniqueId);
                    // Code stays 0 from the initial response, with only the message replaced.
                    response.Response = "Request Agent is not matched";
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UniqueId {0} Exception EnableDisableAgent from request: {1}", uniqueId, request);
             
            }
           return JsonSerializer.Serialize(response);
        }

        /// <summary>
        /// This is the only public entry point: it takes the command integer and the request JSON
        /// and returns the reply JSON. One branch always reassigns response, so the initial empty
        /// string comes back only if a handler itself returns one.
        /// </summary>
        public string HandleCommand(int command, string request)
        {
            string response = string.Empty;
            // The int is cast to the enum without a range check, so any number reaches the lookup;
            // values with no registered handler, including Response, Error, GetUsersByOU,
            // GetUsersByOusGroups' neighbours that were never added, and numbers outside the enum,
            // fall to the "Unsupported operation" reply instead of throwing.
            if (this.messageHandlers.TryGetValue((ADUserMgmtCommands)command, out MessageHandler handler))
            {
                // Handlers that do not catch their own exceptions (CheckAccountEnabled,
                // UnlockAccount, GetOUs and the other plain readers) let a deserialisation or LDAP
                // failure propagate out of this method to the caller.
                response = handler(request);
            }
            else
            {
                // An unknown command is answered with a ChangePasswordResponse shape, code 0, so
                // the hub always receives a Code/Status object even for commands it should not
                // have sent.
                response = JsonSerializer.Serialize(new ChangePasswordResponse(0, "Unsupported operation"));
                var message = string.Format("Key not present {0}", command);
                // The unknown number is logged only at Debug level, so it goes unseen while debug
                // logging is off.
                logger.Debug(message);
            }
            return response;
        }

        /// <summary>
        /// Every handler takes the request JSON and returns the response JSON as a string.
        /// </summary>
        private delegate string MessageHandler(string request);
    }
}
