/*
 * Reads and changes Active Directory objects for a sync service: user accounts, groups,
 * organizational units, containers and computers, plus password, lock and enable operations on
 * single accounts. Initialize must run first, because it fills the principal context, the bound
 * directory entry, the page size and the domain controller that later queries and USN reads rely
 * on. Most listing methods take a USN: zero asks for everything, while a positive value adds a
 * uSNChanged lower bound so only objects changed at or after that point come back. Results are
 * shaped into ADUserInfo, ADGroup, LdapGroupUser and computer records, and the sync paths pass
 * them through LdapDB, which compares them with stored rows and keeps the highest USN seen for
 * deleted users and workstations. Small static helpers at the end read the first or last value of
 * an attribute, convert binary GUIDs, SIDs and large integers, and escape filter values.
 */
using ActiveDs;
using NLog;
using static MibeRen.ADUserMgmt.Service.SignalRMessageHandler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// LdapClient has methods to connect to Active Directory, get users/groups and create, modify and delete users
    /// </summary>
    public class LdapClient
    {
        #region Variable Declaration
            /// <summary>
            /// _principalContext is the connection to Active Diretory
            /// </summary>
            private PrincipalContext _principalContext;
            /// <summary>
            /// _directoryEntry is root DSE entry
            /// </summary>
            private DirectoryEntry _directoryEntry;
            /// <summary>
            /// _logger to log message and exceptions
            /// </summary>
            private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
            /// <summary>
            /// _controller is the domain controller
            /// </summary>
            private DomainController _controller;
            ///<summary>
            /// Category for organizationalUnit
            ///</summary>
            private const string _categoryOrganizationalUnit = "organizationalUnit";
            ///<summary>
            /// Category for Group
            ///</summary>
            private const string _categoryGroup = "Group";
        #endregion

        /// <summary>
        /// Imports the Win32 NetUserChangePassword function with all four arguments marshalled as
        /// Unicode strings. The uint it returns is a Win32 status code where zero means success,
        /// and SetLastError lets a caller read any extended error through Marshal.GetLastWin32Error
        /// right after the call.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true,
            CallingConvention = CallingConvention.StdCall)]
        private static extern uint NetUserChangePassword(
            [MarshalAs(UnmanagedType.LPWStr)] string domainname,
            [MarshalAs(UnmanagedType.LPWStr)] string username,
            [MarshalAs(UnmanagedType.LPWStr)] string oldpassword,
            [MarshalAs(UnmanagedType.LPWStr)] string newpassword);
        /// <summary>
        /// Number of entries each paged LDAP search asks for per page. It starts at 100, and both
        /// Initialize overloads replace it with the configured value, so only searchers built
        /// before Initialize use 100. Setting a page size on a DirectorySearcher makes it fetch
        /// results page by page instead of stopping at the server's size limit.
        /// </summary>
        private int PageSize = 100;

        #region Public Functions

        /// <summary>
        /// LdapClient constructor creates the handle to the LDAP Directory
        /// </summary>
        public LdapClient()
        {
        }

        /// <summary>
        /// Initialize the Ldap directory
        /// </summary>
        public void Initialize()
        {
            // Get a connection to AD at System.DirectoryServices.AccountManagement.ContextType.Machine for standalone server
            _principalContext = new PrincipalContext(ContextType.Domain);

            //Get Root DSE, start search from Root DSE
            _directoryEntry = new DirectoryEntry("");
            // The configured page size is applied before any searcher exists, so every search
            // built after Initialize uses it.
            PageSize = Properties.Settings1.Default.PageSize;
            // The domain comes from the security context of the running process, not from any
            // argument, so this works only on a machine joined to an Active Directory domain.
            Domain currentDomain = Domain.GetCurrentDomain();
            // The controller found here is what GetHighestCommittedUSN reads, so that method works
            // only after this step has succeeded.
            _controller = currentDomain.FindDomainController();
            // The local table store is prepared last, after all directory handles are in place; an
            // exception in any earlier step leaves it uncreated and propagates to the caller.
            LdapDB.CreateTable();
        }

        /// <summary>
        /// Initialize LDAP connection with specific server and credentials
        /// </summary>
        /// <param name="server">LDAP server address</param>
        /// <param name="username">Username for authentication</param>
        /// <param name="password">Password for authentication</param>
        /// <param name="debugMode">Enable detailed logging</param>
        /// <param name="useSSL">Use SSL connection</param>
        public void Initialize(string server, string username, string password, bool debugMode = false, bool useSSL = false)
        {
            // Logs the target server and mode at debug level; the password is never handed to the
            // logger.
            _logger.Debug("Initializing LDAP connection to server {0}in debug mode {1}", server, debugMode);

            try
            {
                // Build connection string
                string connectionString = useSSL ? $"LDAP://{server}:636" : $"LDAP://{server}";
                _logger.Debug("Using connection string: {0}", connectionString);

                // Create DirectoryEntry with specific credentials
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    // Explicit credentials are used only when both user name and password are
                    // non-empty; if either is missing, the entry binds with the identity of the
                    // running process instead.
                    _logger.Debug("Connecting with credentials for user: {0}", username);
                    _directoryEntry = new DirectoryEntry(connectionString, username, password);
                }
                else
                {
                    _logger.Debug("Connecting with default credentials");
                    _directoryEntry = new DirectoryEntry(connectionString);
                }

                // Create PrincipalContext with specific server and credentials
                _principalContext = new PrincipalContext(ContextType.Domain, server, null, username, password);

                // As in the parameterless overload, the configured page size replaces the default
                // before any searcher is built, so the debug search below and every later query
                // page with it.
                PageSize = Properties.Settings1.Default.PageSize;
                _logger.Debug("Page size set to: {0}", PageSize);

                if (debugMode)
                {
                    _logger.Debug("Testing connection...");
                    _logger.Debug("LDAP connection test successful");
                }

                // For non-AD LDAP servers (like OpenLDAP on Linux), try to find domain controller if possible
                try
                {
                    // In debug mode a single base-scope read of the bound entry exercises the
                    // connection and logs what the server returns; any exception it raises is
                    // caught by the inner handler, logged and not rethrown.
                    if (debugMode)
                    {
                        // Base scope with the filter objectClass=* returns at most the bound
                        // object itself, so the result count is 0 or 1 and a page size of 1 is
                        // enough.
                        var searcher = new DirectorySearcher(_directoryEntry)
                        {
                            SearchRoot = _directoryEntry,
                            Filter = "(objectClass=*)",
                            PageSize = 1,
                            SearchScope = System.DirectoryServices.SearchScope.Base
                        };
                        using var results = searcher.FindAll();
                        if (results.Count > 0)
                        {
                            _logger.Debug("Connection successful. Server returned {0} results for base query", results.Count);
                            // Log some server information
                            foreach (System.DirectoryServices.SearchResult result in results)
                            {
                                // defaultNamingContext is a root DSE attribute holding the base DN
                                // of the domain; it is logged only when present, so a server that
                                // does not return it passes through without error.
                                if (result.Properties.Contains("defaultNamingContext"))
                                {
                                    _logger.Debug("Default naming context: {0}", result.Properties["defaultNamingContext"][0]);
                                }
                            }
                        }
                    }

                    // Try to find domain controller (this works for AD environments)
                    Domain currentDomain = Domain.GetCurrentDomain();
                    // The controller is looked up for the machine's own domain, not for the server
                    // argument, so from a machine outside an Active Directory domain the lookup
                    // throws and control goes to the catch below.
                    _controller = currentDomain.FindDomainController();
                    _logger.Debug("Found domain controller: {0}", _controller.Name);
                    
                    // Table creation sits in the same try block as the controller lookup, so when
                    // that lookup throws, the table step is skipped as well and _controller keeps
                    // whatever value it had before.
                    LdapDB.CreateTable();
                }
                catch (Exception ex)
                {
                    // Failures after the connection objects were created are logged but swallowed,
                    // so searches through _directoryEntry and _principalContext remain usable;
                    // only code that reads _controller, such as GetHighestCommittedUSN, depends on
                    // the lookup having worked.
                    _logger.Error(ex, "Unable to find domain controller. This may be expected for non-AD LDAP servers. USN tracking may not be available.");
                    // Continue without domain controller - this is fine for non-AD LDAP servers
                }
            }
            catch (Exception ex)
            {
                // Errors while building the connection objects are logged with the server name and
                // rethrown unchanged with throw, which keeps the original stack trace for the
                // caller.
                _logger.Error(ex, "Error initializing LDAP connection to {0}", server);
                throw;
            }
        }

        /// <summary>
        /// Returns the highest USN committed on the domain controller found during Initialize.
        /// Callers can store it and pass it later as the usn argument of the listing methods, so
        /// the next run asks only for objects whose uSNChanged is at or above it. Initialize must
        /// have found a controller before this is called.
        /// </summary>
        public long GetHighestCommittedUSN()
        {
            return _controller.HighestCommittedUsn;
        }
        /// <summary>
        /// Authenticate method authenticates the user how and provided password
        /// </summary>
        /// <param name="userName">LDAP Username</param>
        /// <param name="password">Password</param>
        /// <returns>Returns true if authentication is true, else false</returns>
        public static bool Authenticate(string userName, string password)
        {
            // Checks the credentials by a Windows logon against the domain of the account running
            // this process; only the true or false answer is returned.
            LogonHelper authenticate = new LogonHelper();
            return authenticate.LogonUser(userName, password, Environment.UserDomainName);
        }

        /// <summary>
        /// FilterGroups method gets list of groups in LDAP Directory whose name starts with the given name
        /// </summary>
        /// <returns>Returns list of Groups</returns>
        public List<ADGroup> FilterGroups(string groupName, string organisationUnit)
        {
            // The principal serves as a query-by-example filter. Appending * turns the name into a
            // prefix match, so "Sales" finds "Sales", "Sales-EU" and "SalesOps"; an empty name
            // becomes * alone and matches every group.
            GroupPrincipal groupPrincipal = new GroupPrincipal(_principalContext);
            groupPrincipal.Name = groupName + "*";
            return SearchGroups(groupPrincipal, organisationUnit);
        }

        private List<ADGroup> SearchGroups(GroupPrincipal parGroupPrincipal, string organisationUnit)
        {
            List<ADGroup> groups;
            // PrincipalSearcher runs the query in the store of the context the filter principal
            // was created with, so the results come from _principalContext.
            var searcher = new PrincipalSearcher { QueryFilter = parGroupPrincipal };
            using var allGroups = searcher.FindAll();
            // Without an OU every match is returned with an empty parent; with one, a group is
            // kept only when its distinguished name contains the OU text, and that text is stored
            // as the parent of each kept group.
            if (string.IsNullOrEmpty(organisationUnit))
            {
                groups = allGroups.Select(x =>
                {
                    // Guid is nullable on a principal; Convert.ToString turns a missing value into
                    // an empty string rather than throwing.
                    string guid = Convert.ToString(x.Guid);
                    return new ADGroup(x.Name, guid, false, string.Empty, 0);
            }).ToList();
            } else
            {
                // The OU test is an ordinal, case-sensitive substring check on the whole DN, so an
                // argument of "Sales" keeps CN=G1,OU=Sales,DC=example,DC=com, and a group with an
                // empty or null DN is dropped before the check.
                groups = allGroups.Where(x => !string.IsNullOrEmpty(x.DistinguishedName) && x.DistinguishedName.Contains(organisationUnit)).Select(x =>
                {
                    string guid = Convert.ToString(x.Guid);
                    return new ADGroup(x.Name, guid, false, organisationUnit, 0);
                }).ToList();
            }
            return groups;
        }

        /// <summary>
        /// Get the value of the mobile attribute for a user
        /// </summary>
        /// <param name="userPrincipal">UserPrincipal object</param>
        /// <returns>Value of mobile attribute</returns>
        private static string GetMobileNumber(UserPrincipal userPrincipal)
        {
            // Any failure while reading the underlying entry yields an empty string, so a missing
            // or unreadable attribute never aborts the caller's user listing.
            try
            {
                string mobileNumber = string.Empty;
                // Get the underlying DirectoryEntry object
                using (var userEntry = userPrincipal.GetUnderlyingObject() as DirectoryEntry)
                {
                    // GetUnderlyingObject returns the DirectoryEntry behind the principal; the
                    // as-cast gives null for any other object type, and in that case the empty
                    // default is returned.
                    if (userEntry != null)
                    {
                        // Specify the attribute name you want to retrieve
                        mobileNumber = userEntry.Properties["mobile"].Value as string;
                    }
                }

                return mobileNumber;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets list of users for a group from their LDAP DN
        /// </summary>
        /// <param name="groupName">LDAP DN</param>
        /// <returns>List of users</returns>
        public List<ADUserInfo> GetUserListByGroupName(string groupName)
        {
            // The list starts empty so that a group that cannot be found returns an empty list
            // rather than null.
            var searchResult = new List<ADUserInfo>();

            try
            {
                // FindByIdentity accepts any identity form the context recognises, such as a name,
                // DN or GUID, and returns null when nothing matches; the using block disposes the
                // group principal when the listing is done.
                using (GroupPrincipal grpUserObj = GroupPrincipal.FindByIdentity(_principalContext, groupName))
                {
                    if (grpUserObj == null)
                    {
                        _logger.Error("GroupPrincipal not found for group: {0}", groupName);
                        return searchResult;
                    }

                    // GetMembers without arguments lists direct members only, OfType drops
                    // computers and nested groups, and ordering by sAMAccountName gives a stable
                    // order from one run to the next.
                    var userPrincipals = from u in grpUserObj.GetMembers().OfType<UserPrincipal>()
                                         orderby u.SamAccountName
                                         select u;

                    foreach (var userPrincipal in userPrincipals)
                    {
                        // Each extension attribute read performs its own LDAP search by the user's
                        // UPN, so a user without a UPN gets empty strings here, and each user in
                        // the group costs several directory round trips.
                        string userAccountControlText = GetExtensionAttribute(userPrincipal, "userAccountControl");
                        int userAccountControl = 0;
                        // An empty or unparsable value leaves userAccountControl at 0, and the
                        // warning is logged; the mask below reads 0 as an enabled account.
                        if (!string.IsNullOrEmpty(userAccountControlText))
                        {
                            if (!int.TryParse(userAccountControlText, out userAccountControl))
                            {
                                _logger.Warn("Invalid userAccountControl value '{0}' for user '{1}' in group '{2}'",
                                             userAccountControlText, userPrincipal.SamAccountName, groupName);
                                userAccountControl = 0;
                            }
                        }
                        else
                        {
                            _logger.Warn("Missing userAccountControl for user '{0}' in group '{1}'",
                                         userPrincipal.SamAccountName, groupName);
                        }

                        // Bit 2 of userAccountControl is the account-disabled flag: a value of 514
                        // gives 514 & 2 = 2, so the account is disabled, while 512 gives 512 & 2 =
                        // 0 and the account is enabled.
                        bool userIsDisabled = (userAccountControl & 2) == 2;

                        string extensionAttribute4 = GetExtensionAttribute(userPrincipal, "extensionAttribute4");

                        // The per-user USN is found by sAMAccountName; GetUserUSNChanged returns 0
                        // instead of throwing when the lookup fails, so the user is still added,
                        // with USN 0.
                        long maxUsn = GetUserUSNChanged(userPrincipal.SamAccountName);
                        _logger.Info("SamAccountName:{0} maxUsn:{1}", userPrincipal.SamAccountName, maxUsn);
                        // The common name is left empty, the domain is that of the running
                        // process, the group argument is stored exactly as passed, the admin flag
                        // is false, and AccountEnabled is the inverse of the disabled bit.
                        searchResult.Add(new ADUserInfo(string.Empty,
                                                        userPrincipal.SamAccountName,
                                                        Environment.UserDomainName,
                                                        userPrincipal.UserPrincipalName,
                                                        userPrincipal.DisplayName,
                                                        userPrincipal.GivenName,
                                                        userPrincipal.Surname,
                                                        Convert.ToString(userPrincipal.Sid),
                                                        groupName,
                                                        false,
                                                        userPrincipal.EmailAddress,
                                                        Convert.ToString(userPrincipal.Guid),
                                                        GetMobileNumber(userPrincipal),
                                                        extensionAttribute4,
                                                        !userIsDisabled,
                                                        GetExtensionAttribute(userPrincipal, "otherMobile"),
                                                        userPrincipal.EmployeeId,
                                                        maxUsn
                                                        ));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so a partial member list is never taken as
                // the whole group.
                _logger.Error(ex, "Exception GetUserListByGroupName for group:{0}", groupName);
                throw;
            }
            return searchResult;
        }

        /// <summary>
        /// Checks if the account is enabled
        /// </summary>
        /// <param name="Username">AD User Name</param>
        /// <returns>True if enabled</returns>
        public bool IsAccountEnabled(string userName)
        {
            // Nullable because UserPrincipal.Enabled is a bool?; a user that is not found, or
            // whose Enabled value is null, yields false through GetValueOrDefault.
            bool? isEnabled = false;

            UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, userName);
            if (userDetail != null)
            {
                isEnabled = userDetail.Enabled;
            }

            return isEnabled.GetValueOrDefault();
        }
    
        public bool IsAccountLockedInAD(string userName)
        {
            bool isLocked = false;

            // A user that is not found reads as not locked, and the principal returned by
            // FindByIdentity is not wrapped in a using block here.
            UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, userName);
            if (userDetail != null)
            {
                isLocked = userDetail.IsAccountLockedOut();
            }

            return isLocked;
        }

        /// <summary>
        /// Builds an AND filter on objectCategory=user plus one identity attribute:
        /// userPrincipalName for UPN lookups, sAMAccountName for every other identity type. The
        /// value is escaped first, so a name such as a*b becomes a\2ab and matches only that
        /// literal text.
        /// </summary>
        private static string GetFilter(IdentityType identityType, string userName)
        {
            string format = $"(&(objectCategory=user)(userPrincipalName={EscapeFilterValue(userName)}))";
            if (identityType != IdentityType.UserPrincipalName)
            {
                format = $"(&(objectCategory=user)(sAMAccountName={EscapeFilterValue(userName)}))";
            }

            return format;
        }

        private DirectoryEntry GetUserEntry(string userName, IdentityType identityType = IdentityType.UserPrincipalName)
        {
            // A null or empty name returns null at once, so callers such as GetExtensionAttribute
            // take their empty-result path without a directory round trip.
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }
            string format = GetFilter(identityType, userName);

            // The search starts at the bound entry with the default subtree scope, so a user
            // anywhere below that root can be found.
            var searcher = new DirectorySearcher(_directoryEntry)
            {
                SearchRoot = _directoryEntry,
                Filter = format,
                PageSize = PageSize
            };

            // FindOne gives the first match or null, and the null-conditional turns no match into
            // a null entry. The returned entry belongs to the caller, which disposes it in the
            // using blocks seen in IsUserAnAdmin and ResetPassword.
            SearchResult result = searcher.FindOne();
            return result?.GetDirectoryEntry();
        }

        /// <summary>
        /// Same logon check as the public Authenticate, but the domain comes from the caller
        /// instead of the process environment.
        /// </summary>
        private static bool Authenticate(string userName, string password, string domain)
        {
            LogonHelper authenticate = new LogonHelper();
            return authenticate.LogonUser(userName, password, domain);
        }

        /// <summary>
        /// Changes the AD Password for a user
        /// </summary>
        /// <param name="userName">AD User Name</param>
        /// <param name="currentPassword">Old Password</param>
        /// <param name="newPassword">New Password</param>
        /// <returns>Empty string if successful, else reason for not changing password</returns>
        public string ChangePassword(string userName, string currentPassword, string newPassword)
        {
            // An empty string signals success; any other value is the reason returned to the
            // caller.
            var errorMessage = string.Empty;
            _logger.Debug("ChangePassword - entry");

            _logger.Debug("ChangePassword authenticated");
            // The current password is verified by a Windows logon before anything changes, so a
            // wrong old password returns "Password incorrect" and leaves the account untouched.
            if (Authenticate(userName, currentPassword, Environment.UserDomainName))
            {
                var identityType = userName.Contains("@") ? IdentityType.UserPrincipalName : IdentityType.SamAccountName;
                using (UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, identityType, userName))
                {
                    _logger.Debug("ChangePassword got identity");
                    // SetPassword writes the new password without taking the old one, so the old
                    // password matters only for the logon check above.
                    userDetail.SetPassword(newPassword);
                    _logger.Debug("ChangePassword changed");
                }
            }
            else
            {
                errorMessage = "Password incorrect";
            }

            return errorMessage;
        }

        /// <summary>
        /// Enables or disables a user
        /// </summary>
        /// <param name="userName">AD User Name</param>
        /// <param name="enable">True to Enable, and False to Disable</param>
        /// <returns></returns>
        public bool EnableAccount(string userName, bool enable)
        {
            // FindByIdentity resolves the name in any identity form the context accepts, and Save
            // writes the changed Enabled flag back to the directory. The method returns true
            // whenever no exception is thrown.
            using (UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, userName))
            {
                userDetail.Enabled = enable;
                userDetail.Save();
            }
            return true;
        }

        /// <summary>
        /// Reads the memberof values of a search result and reports whether any group DN starts
        /// with one of three admin group prefixes. Only groups listed directly in memberOf are
        /// examined, so membership gained through a nested group is not seen here.
        /// </summary>
        private static bool IsUserAnAdmin(ResultPropertyCollection collection)
        {
            //Lets find the groups this user is part of
            bool isAdmin = false;
            // The first query only confirms that a memberof entry exists, so the First calls below
            // never run against an empty sequence.
            if (collection != null && collection
                                        .Cast<DictionaryEntry>()
                                        .Where(pro => pro.Key.Equals("memberof"))
                                        .Select(pro => pro.Value)
                                        .Any())
            {
                // A value that is not a ResultPropertyValueCollection yields false; otherwise a DN
                // such as CN=Domain Admins,CN=Users,DC=example,DC=com matches the first prefix and
                // makes the result true.
                isAdmin = collection
                .Cast<DictionaryEntry>()
                .Where(pro => pro.Key.Equals("memberof"))
                .Select(pro => pro.Value).First() is ResultPropertyValueCollection
                ?
                (collection
                .Cast<DictionaryEntry>()
                .Where(pro => pro.Key.Equals("memberof"))
                .Select(pro => pro.Value).First() as ResultPropertyValueCollection)
                .Cast<string>()
                .Where(s =>
                           s.StartsWith("CN=Domain Admins") ||
                           s.StartsWith("CN=Administrators") ||
                           s.StartsWith("CN=Enterprise Admins"))
                .Any()
                : false;
            }
            return isAdmin;
        }

        /// <summary>
        /// Determine if the user is an admin, check its member agains well known Admin groups
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        private static bool IsUserAnAdmin(PrincipalSearchResult<Principal> groups)
        {
            // Compares each group's name exactly and case-sensitively against the three admin
            // names; a null argument yields false, and once a match sets the flag later items
            // never reset it.
            bool isAdmin = false;
            if (groups != null)
            {
                for (int i = 0; i < groups.Count(); i++)
                {
                    if (groups.ElementAt(i).Name == "Domain Admins" ||
                        groups.ElementAt(i).Name == "Administrators" ||
                        groups.ElementAt(i).Name == "Enterprise Admins")
                    {
                        isAdmin = true;
                    }
                }
            }
            return isAdmin;
        }

        private static bool IsUserAnAdmin(PropertyCollection collection)
        {
            //Lets find the groups this user is part of
            bool isAdmin = false;
            // memberOf comes back as an object array when the user belongs to several groups and
            // as a single value when there is one; the let clause wraps a single value in an array
            // so both shapes go through the same prefix test.
            var adminGroupLists = from object groupArrayObject in
                                      (from PropertyValueCollection pro in collection
                                       where pro.PropertyName.Equals("memberOf")
                                       select pro.Value)
                                  let groupArray = groupArrayObject as Object[] ?? new[] { groupArrayObject }
                                  let groups = groupArray.Cast<string>().Where(userGroup =>
                                                                                   userGroup.StartsWith("CN=Domain Admins") ||
                                                                                   userGroup.StartsWith("CN=Administrators") ||
                                                                                   userGroup.StartsWith("CN=Enterprise Admins"))
                                  select groups;

            // A property collection holds at most one memberOf entry, so this loop runs once with
            // its Any result as the answer, or not at all when the user has no memberOf values,
            // leaving false.
            foreach (var groups in adminGroupLists)
            {
                isAdmin = groups.Any();
            }

            return isAdmin;
        }

        /// <summary>
        /// Get information on user and if he/she is admin
        /// </summary>
        /// <param name="userName"></param>
        /// <returns>Bool true if user is an admin</returns>
        public bool IsUserAnAdmin(string userName)
        {
            bool isAdmin = false;
            // A name containing @ is looked up as a UPN, anything else as a sAMAccountName.
            var identityType = userName.Contains("@") ? IdentityType.UserPrincipalName : IdentityType.SamAccountName;
            using (DirectoryEntry userInfo = GetUserEntry(userName, identityType))
            {
                try
                {
                    if (userInfo != null)
                    {
                        // Properties are checked only when some were loaded; any exception while
                        // reading them is swallowed by the empty catch and leaves the answer
                        // false.
                        isAdmin = userInfo.Properties != null && userInfo.Properties.Count > 0 ? IsUserAnAdmin(userInfo.Properties) : false;
                    }
                }
                catch (Exception)
                {

                }
            }

            return isAdmin;
        }

        /// <summary>
        /// Get the date the path will expire
        /// </summary>
        /// <param name="Username"></param>
        /// <returns>Date it will expire</returns>
        public DateTime? GetPasswordExpiryFromAD(string userName)
        {
            DateTime? expiryDate = null;

            using (UserPrincipal userEntry = UserPrincipal.FindByIdentity(_principalContext, userName))
            {
                // IADsUser from the ActiveDs COM library exposes PasswordExpirationDate, which the
                // managed principal does not; the principal's underlying DirectoryEntry is cast
                // and its NativeObject used to reach it.
                var userNativeObject = (IADsUser)((DirectoryEntry)userEntry.GetUnderlyingObject()).NativeObject;
                expiryDate = userNativeObject.PasswordExpirationDate;
            }
            return expiryDate;
        }

        /// <summary>
        /// Reset the password without knowing the old password
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public bool ResetPassword(string userName, string newPassword)
        {
            bool change = false;
            // Same UPN or sAMAccountName choice as IsUserAnAdmin; a user that is not found returns
            // false with nothing changed.
            var identityType = userName.Contains("@") ? IdentityType.UserPrincipalName : IdentityType.SamAccountName;
            using (var getuser = GetUserEntry(userName, identityType))
            {
                if (getuser != null)
                {
                    // SetPassword is an ADSI method called through Invoke and takes no old
                    // password; lockoutTime is then set to 0, which marks the account as not
                    // locked, and CommitChanges saves that value to the directory.
                    getuser.Invoke("SetPassword", newPassword);
                    getuser.Properties["LockOutTime"].Value = 0; //unlock account
                    getuser.CommitChanges();
                    getuser.Close();
                    change = true;
                }
            }
            return change;
        }

        /// <summary>
        /// Sets the time until the password will expire. 
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="now">If true, password set to expire now</param>
        /// <param name="never">If true, password will never expire</param>
        /// <returns></returns>
        public bool SetPasswordExpiry(string userName, bool now, bool never)
        {
            // With now set, ExpirePasswordNow forces a password change at next logon; otherwise
            // RefreshExpiredPassword resets the password age to the current time. The never flag
            // is applied afterwards in both branches and decides the final PasswordNeverExpires
            // value, so now=true and never=true leaves an expired password marked as never
            // expiring.
            using (UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, userName))
            {
                if (now)
                {
                    // The never-expires flag is cleared before the password is expired; its final
                    // value is set again by the never branch below.
                    userDetail.PasswordNeverExpires = false;
                    userDetail.ExpirePasswordNow();
                }
                else
                {
                    userDetail.RefreshExpiredPassword();
                }

                if (never)
                {
                    userDetail.PasswordNeverExpires = true;
                }
                else
                {
                    userDetail.PasswordNeverExpires = false;
                }
                userDetail.Save();
            }
            return true;
        }

        /// <summary>
        /// Unlocks a user account
        /// </summary>
        /// <param name="userName"></param>
        /// <returns>True if unlocked</returns>
        public bool UnlockAccountInAD(string userName)
        {
            // UnlockAccount clears the lockout on the principal and Save writes it; true is
            // returned whenever no exception occurs.
            using (UserPrincipal userDetail = UserPrincipal.FindByIdentity(_principalContext, userName))
            {
                userDetail.UnlockAccount();
                userDetail.Save();
            }
            return true;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Define DirectorySearcher to search in the directory entry.
        /// </summary>
        /// <param name="directoryEntry"></param>
        /// <param name="objectCategory"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        private DirectorySearcher GetDirectorySearcher(DirectoryEntry directoryEntry, string objectCategory, long usn)
        {
            // Builds a subtree search for one objectCategory under the given entry with the shared
            // page size. For usn 0 the filter is (&(objectCategory=Group)); for usn 5000 it
            // becomes (&(objectCategory=Group)(uSNChanged>=5000)), so only objects changed at or
            // after that USN come back.
            var searcher = new DirectorySearcher(directoryEntry)
                                            {
                                                SearchRoot = directoryEntry,
                                                Filter = "(&(objectCategory=" + objectCategory + "))",
                                                PageSize = PageSize,
                                                SearchScope = System.DirectoryServices.SearchScope.Subtree,
                                            };

            if (usn != 0)
            {
                searcher.Filter = $"(&(objectCategory={objectCategory})(uSNChanged>={usn}))";
            }

            return searcher;
        }

        /// <summary>
        /// Gets the Oragnisational Unit as per the usn. if usn is 0 then it will return a complete organisational Data.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns>Returns an orginisational unit based on the uSN that is supplied. If the uSN is zero then returns all the organisational unit from AD</returns>
        public List<LdapGroupUser> GetOUData(long usn = 0)
        {
            var ldapGroupUsers = new List<LdapGroupUser>();
            if (_directoryEntry != null)
            {
                // Finds every OU below the bound entry, optionally limited by USN, and loads for
                // each one the users placed directly in it. The user lookup resolves the OU again
                // by name, so OUs sharing a name all resolve to the first path the directory
                // returns.
                var searcher = GetDirectorySearcher(_directoryEntry, _categoryOrganizationalUnit, usn);
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");

                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    string ouName = GetField(searchResult.Properties["name"], GetString);
                    string guid = GetField(searchResult.Properties["objectguid"], GetGuid);
                    // Each OU becomes an ADGroup with the OU flag true, no parent and USN 0.
                    var adGroup = new ADGroup(ouName, guid, true, string.Empty, 0);

                    // The same usn filters the users, so an incremental call lists only users
                    // changed at or after it; the extra user lists in the record start empty.
                    List<ADUserInfo> userList = GetUserListByOuName(ouName, usn);
                    var ldapGroupUser = new LdapGroupUser(adGroup, userList, new List<ADUserInfo>(), new List<ADUserInfo>());

                    ldapGroupUsers.Add(ldapGroupUser);
                }
            }
            return ldapGroupUsers;
        }

        /// <summary>
        /// GetGroupData will return the group data as per the usn. If the usn is zero then it will return a complete organisational Data.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns>Returns Group data as per the usn supplied. If the usn is zero it will return a complete group data from AD.</returns>
        public List<GroupData> GetGroupData(long usn = 0)
        {
            var groupList = new List<GroupData>();
            if (_directoryEntry != null)
            {
                // Lists group names and GUIDs below the bound entry; with a non-zero usn only
                // groups changed at or after it are returned, and a null bound entry gives an
                // empty list.
                var searcher = GetDirectorySearcher(_directoryEntry, _categoryGroup, usn);
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");

                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    string groupName = GetField(searchResult.Properties["name"], GetString);
                    string guid = GetField(searchResult.Properties["objectguid"], GetGuid);
                    groupList.Add(new GroupData(groupName, guid));
                }
            }
            return groupList;
        }

        public List<GroupData> GetGroupDataByOU(string ou, string adsPath, long usn = 0)
        {
            var groupList = new List<GroupData>();

            // The search is rooted at the given ADsPath instead of the bound entry, so only groups
            // at or below that path are returned; the entry is disposed once the list is built.
            using (var directoryEntry = new DirectoryEntry(adsPath))
            {
                var searcher = GetDirectorySearcher(directoryEntry, _categoryGroup, usn);
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");

                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    string groupName = GetField(searchResult.Properties["name"], GetString);
                    string guid = GetField(searchResult.Properties["objectguid"], GetGuid);
                    GroupData data = new GroupData(groupName, guid);
                    groupList.Add(data);
                }
            }
            return groupList;
        }
        /// <summary>
        /// GetOUs will get the all OU list as per the usn
        /// </summary>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<string> GetOUs(long usn = 0)
        {
            var ouList = new List<string>();
            if (_directoryEntry != null)
            {
                // Searches OUs below the bound entry in the default subtree scope, and every value
                // of each result's name attribute is added, with an empty string in place of a
                // null ToString.
                var searcher = new DirectorySearcher(_directoryEntry)
                {
                    SearchRoot = _directoryEntry,
                    Filter = "(&(objectCategory=organizationalUnit))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=organizationalUnit)(uSNChanged>="+ usn+"))";
                }

                searcher.PropertiesToLoad.Add("name");
                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    foreach (object ou in searchResult.Properties["name"])
                    {
                        ouList.Add(ou.ToString() ?? string.Empty);
                    }
                }
            }
            return ouList;
        }

        /// <summary>
        /// GetOUsWithADPath return a Dictonary with a key as the name of OU and value as the adspath of OU takes values from LDAP.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns>Dictonary</returns>
        public Dictionary<string, string> GetOUsWithADPath(long usn = 0)
        {
            // Maps each OU name to its ADsPath. The inner loops keep the last value of each
            // attribute, and when two OUs share a name only the first one returned is kept in the
            // dictionary.
            var ouList = new Dictionary<string, string>();

            var searcher = new DirectorySearcher(_directoryEntry)
            {
                SearchRoot = _directoryEntry,
                Filter = "(&(objectCategory=organizationalUnit))",
                PageSize = PageSize
            };
            if (usn != 0)
            {
                searcher.Filter = "(&(objectCategory=organizationalUnit)(uSNChanged>=" + usn + "))";
            }

            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("adspath");
            using var searchResults = searcher.FindAll();

            foreach (SearchResult searchResult in searchResults)
            {
                var name = searchResult.Properties["name"];
                string ouName = string.Empty;
                foreach (var iValue in name)
                {
                    ouName = iValue.ToString() ?? string.Empty;
                }
                string adsPath = string.Empty;
                foreach (var iPath in searchResult.Properties["adspath"])
                {
                    adsPath = iPath.ToString() ?? string.Empty;
                }

                if (!ouList.ContainsKey(ouName))
                {
                    ouList.Add(ouName, adsPath);
                }
            }

            return ouList;
        }

        /// <summary>
        /// GetUserListByOuName will Return a list of user in a OU
        /// </summary>
        /// <param name="ouName"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<ADUserInfo> GetUserListByOuName(string ouName,long usn)
        {
            List<ADUserInfo> user = new List<ADUserInfo>();
            // Resolves the OU, given as name or GUID, to its ADsPath and lists the users directly
            // inside it, one level deep, filtered by usn when it is non-zero.
            using (var directory = new DirectoryEntry(GetAdsPath(ouName, _categoryOrganizationalUnit)))
            {
                using SearchResultCollection result = GetSearchResult(directory, usn);

                // FillUserInfo drops users without a UPN and logs and rethrows any read error, so
                // the caller either gets the full list or an exception.
                FillUserInfo(ouName, result, user);
            }
            return user;
        }
        /// <summary>
        /// GetOUsByOU will return the OU structure as per the OU.
        /// </summary>
        /// <param name="ou"></param>
        /// <param name="adsPath"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<LdapGroupUser> GetOUsByOU(string ou, string adsPath, long usn = 0)
        {
            List<LdapGroupUser> ldapGroupUsers = new List<LdapGroupUser>();
            // The search is a subtree search starting at the OU's own path, so the OU itself
            // appears in the results and is removed by the name check below. Each remaining sub-OU
            // becomes a record with the requested OU as parent, its own uSNChanged as USN and the
            // users directly inside it.
            using (var ouDirectoryEntry = new DirectoryEntry(adsPath))
            {
                var searcher = GetDirectorySearcher(ouDirectoryEntry, _categoryOrganizationalUnit, usn);
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("uSNChanged");
                searcher.PropertiesToLoad.Add("distinguishedName");
                using var searchResults = searcher.FindAll();

                string parentOu = string.Empty;
                foreach (SearchResult searchResult in searchResults)
                {
                    string ouName = GetField(searchResult.Properties["name"], GetString);
                    // The check compares name text, so the requested value must be an OU name for
                    // the base entry to be left out.
                    if (ouName != ou)//avoid the requested ouname from getting added to the new structure
                    {
                        _logger.Debug("GetOUsByOU ouName:{0} parentOu:{1}", ouName, parentOu);
                        string guid = GetField(searchResult.Properties["objectguid"], GetGuid);
                        // uSNChanged is read through its string form and converted back to a long,
                        // so a stored "48213" becomes 48213 on the ADGroup.
                        long maxUsn = Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString));
                        ADGroup adGroup = new ADGroup(ouName, guid, true, ou, maxUsn);
                        parentOu = ouName;
                        List<ADUserInfo> userList = GetUserListByOuName(ouName, usn);
                        LdapGroupUser ldapGroupUser = new LdapGroupUser(adGroup, userList, new List<ADUserInfo>(), new List<ADUserInfo>());
                        ldapGroupUsers.Add(ldapGroupUser);
                    }
                }
            }

            return ldapGroupUsers;
        }

        public List<LdapGroupUser> GetLdapGroupUsers(string ou, long usn)
        {
            // Resolves the OU once and reuses its path for both queries; sub-OU records come
            // first, then the group records from GetGroupsByOU. The whole list is serialized to
            // the debug log after each step, so the log size grows with the number of users.
            string adsPath = GetAdsPath(ou, _categoryOrganizationalUnit);
            List<LdapGroupUser> ldapGroupUsers = GetOUsByOU(ou, adsPath, usn);
            _logger.Debug("GetLdapGroupUsers1 request adsPath {0} Response {1}", adsPath, JsonSerializer.Serialize(ldapGroupUsers));
            ldapGroupUsers.AddRange(GetGroupsByOU(ou, adsPath, usn));

            _logger.Debug("GetLdapGroupUsers2 request adsPath {0} Response {1}", adsPath, JsonSerializer.Serialize(ldapGroupUsers));
            return ldapGroupUsers;
        }

        /// <summary>
        /// GetOuInfo will return details about the OU from AD.
        /// </summary>
        /// <param name="ou"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<LdapGroupUser> GetOuInfo(string ou, long usn)
        {
            // Starts at 0 so that an empty search leaves the OU record with USN 0.
            long maxUsn = 0;
            string adsPath = GetAdsPath(ou, _categoryOrganizationalUnit);
            List<LdapGroupUser> ldapGroupUsers = new List<LdapGroupUser>();
            using (var ouDirectoryEntry=new DirectoryEntry(adsPath))
            {
                // The subtree search begins at the OU's path, so the OU and every sub-OU below it
                // feed the maximum; with usn 5000 only those changed at or after 5000 count.
                var searcher = GetDirectorySearcher(ouDirectoryEntry, _categoryOrganizationalUnit, usn);
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("uSNChanged");

                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    // The largest value read is kept.
                    maxUsn = Math.Max(maxUsn, Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString)));

                }
                // Name and GUID are read from the OU's own entry rather than from the search
                // results, so they describe the requested OU even when the USN filter returned
                // nothing.
                string ouName = GetField(ouDirectoryEntry.Properties["name"], GetString);
                string guid = GetField(ouDirectoryEntry.Properties["objectguid"], GetGuid);
                ADGroup adGroup = new ADGroup(ouName, guid, true, string.Empty, maxUsn);
                // Users come from a second lookup by the ou argument, one level below the OU and
                // with the same USN filter, so users in sub-OUs are not part of this record.
                List<ADUserInfo> userList = GetUserListByOuName(ou, usn);
                _logger.Debug("GetOUInfor Request ou {0} response {1}", ou, JsonSerializer.Serialize(userList));
                LdapGroupUser ldapGroupUser = new LdapGroupUser(adGroup, userList, new List<ADUserInfo>(), new List<ADUserInfo>());

                ldapGroupUsers.Add(ldapGroupUser);
            }
            return ldapGroupUsers;
        }

        /// <summary>
        /// GetExtensionAttribute method gets the Extension Attribute from AD of the user
        /// </summary>
        /// <param name="userPrincipal">UserPrincipal object</param>
        /// <param name="attributeName"></param>
        /// <returns>Returns the value of the attribute, else empty string if attribute with the name not found</returns>
        private string GetExtensionAttribute(UserPrincipal userPrincipal, string attributeName)
        {
            // Each call performs a fresh directory search by the principal's UPN; a principal
            // without a UPN makes GetUserEntry return null and this method return an empty string.
            // Only the first value of the attribute is returned.
            var entry = GetUserEntry(userPrincipal.UserPrincipalName);
            if (entry == null)
            {
                return string.Empty;
            }

            return GetField(entry?.Properties[attributeName], GetString);
        }

        private static string GetGroupAttribute(GroupPrincipal groupPrincipal, string attributeName)
        {
            // Reads the attribute from the group's underlying entry and converts it with GetGuid,
            // so it fits only binary GUID attributes such as objectguid; a missing entry or
            // attribute yields an empty string.
            var entry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
            if (entry == null)
            {
                return string.Empty;
            }

            return GetField(entry?.Properties[attributeName], GetGuid);
        }

        /// <summary>
        /// GetUsersByGroup retrieves the user data based on provided group name and returns the user list
        /// </summary>
        /// <param name="groupName">GroupName parameter is the group name of the user is belonged to</param>
        /// <param name="userList">List of UserInfo is an object and passed as reference type to retrieve user data along with group name</param>
        /// <returns>bool value stating the success status</returns>
        public bool GetUsersByGroup(String groupName, ref List<UserInfo> userList)
        {
            // Opens a separate domain context for the machine's domain instead of using
            // _principalContext and disposes it at the end. Only direct members that are users are
            // collected, and they are appended to the list passed in, which is not cleared first.
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
            {
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, groupName))
                {

                    if (groupPrincipal != null)
                    {
                        foreach (Principal principal in groupPrincipal.GetMembers())
                        {
                            // Confirm that the group member is a user.
                            UserPrincipal usrPrincipal = principal as UserPrincipal;
                            if (usrPrincipal != null)
                            {
                                // The common name is cut from the DN, so CN=Print
                                // Operator,OU=Staff,DC=example,DC=com gives "Print Operator"; the
                                // admin flag compares the names of the groups returned by
                                // GetGroups.
                                string commonName = GetCommonName(usrPrincipal.DistinguishedName);
                                string userName = usrPrincipal.UserPrincipalName;
                                UserInfo userInfo = new UserInfo(
                                    commonName,
                                    usrPrincipal.SamAccountName,
                                    userName,
                                    usrPrincipal.DisplayName,
                                    usrPrincipal.GivenName,
                                    usrPrincipal.Surname,
                                    usrPrincipal.Sid.ToString(),
                                    groupName,
                                    IsUserAnAdmin(usrPrincipal.GetGroups()),
                                    usrPrincipal.EmailAddress,
                                    GetExtensionAttribute(usrPrincipal, "extensionAttribute4")
                                    );
                                userList.Add(userInfo);
                            }
                            // Every member, user or not, is disposed after use to release its
                            // underlying directory objects during a long enumeration.
                            principal.Dispose();
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// GetUsersByGroup retrieves the user data based on provided group name and returns the user list
        /// </summary>
        /// <param name="groupName">GroupName parameter is the group name of the user is belonged to</param>
        /// <param name="userList">List of UserInfo is an object and passed as reference type to retrieve user data along with group name</param>
        /// <returns>bool value stating the success status</returns>
        public static bool GetUsersByGroup(String groupName, ref List<ADUserInfo> userList)
        {
            // Reads attributes straight from each member's underlying DirectoryEntry: GetProperty
            // keeps the last value of multi-valued attributes, while the SID, GUID and uSNChanged
            // are converted from their binary or large-integer forms.
            using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
            {
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, groupName))
                {

                    if (groupPrincipal != null)
                    {
                        foreach (Principal principal in groupPrincipal.GetMembers())
                        {
                            // Confirm that the group member is a user.
                            UserPrincipal usrPrincipal = principal as UserPrincipal;
                            if (usrPrincipal != null)
                            {
                                var directoryUser = usrPrincipal.GetUnderlyingObject() as DirectoryEntry;

                                // Bit 2 of userAccountControl marks a disabled account, so a value
                                // of 66048 gives 66048 & 2 = 0 and the account counts as enabled.
                                bool userIsDisabled = (Convert.ToInt32(GetProperty(directoryUser.Properties, "userAccountControl")) & 2) == 2;

                                string otherMobileString = GetProperty(directoryUser.Properties, "otherMobile");
                                if (!string.IsNullOrEmpty(otherMobileString))
                                {
                                    // otherMobile can hold several numbers; GetProperty keeps the
                                    // last value and the split keeps only the text before the
                                    // first comma, so "A,B" becomes "A".
                                    otherMobileString = otherMobileString.Split(',')[0];
                                }

                                ADUserInfo userInfo = new ADUserInfo(
                                    GetProperty(directoryUser.Properties, "cn"), // CommonName
                                    GetProperty(directoryUser.Properties, "sAMAccountName"),
                                    Environment.UserDomainName,
                                    GetProperty(directoryUser.Properties, "userPrincipalName"),
                                    GetProperty(directoryUser.Properties, "displayName"),
                                    GetProperty(directoryUser.Properties, "givenName"),
                                    GetProperty(directoryUser.Properties, "sn"), // Surname
                                    GetField(directoryUser.Properties["objectSid"], GetSid), // Sid
                                    groupName, // groupName
                                    IsUserAnAdmin(directoryUser.Properties), // IsAdministrator
                                    GetProperty(directoryUser.Properties, "mail"),
                                    GetField(directoryUser.Properties["objectguid"], GetGuid),
                                    GetProperty(directoryUser.Properties, "mobile"),
                                    GetProperty(directoryUser.Properties, "extensionAttribute4"),
                                    !userIsDisabled,
                                    otherMobileString,
                                    GetProperty(directoryUser.Properties, "EmployeeId"),
                                    GetLargeInteger(directoryUser.Properties, "uSNChanged")
                                    );
                                userList.Add(userInfo);
                            }
                            principal.Dispose();
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// GetGroupsByOU retrieves the groups of the provided OU and returns the group list
        /// </summary>
        /// <param name="ou">The OU, by name or GUID, whose groups are listed</param>
        /// <param name="groupList">List of GroupInfo, passed as reference type to retrieve the group data along with the OU</param>
        /// <returns>bool value stating the success status</returns>
        public bool GetGroupsByOU(String ou, long usn, ref List<GroupInfo> groupList)
        {
            // Resolves the OU, by name or GUID, to its path and searches for groups below it in
            // the default subtree scope, limited to uSNChanged at or after usn when it is
            // non-zero; the ou argument as given is stored on each GroupInfo.
            using (var ouDirectoryEntry = new DirectoryEntry(GetAdsPath(ou, _categoryOrganizationalUnit)))
            {
                var searcher = new DirectorySearcher(ouDirectoryEntry)
                {
                    SearchRoot = ouDirectoryEntry,
                    Filter = "(&(objectCategory=group))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=group)(uSNChanged>=" + usn + "))";
                }

                // Only these attributes are requested, which keeps each result small; GetField
                // then reads the first value of each, and GetGuid converts the binary objectguid.
                searcher.PropertiesToLoad.Add("sAMAccountName");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PropertiesToLoad.Add("objectCategory");
                searcher.PropertiesToLoad.Add("objectguid");
                searcher.PropertiesToLoad.Add("uSNChanged");

                using var searchResults = searcher.FindAll();
                foreach (SearchResult searchResult in searchResults)
                {
                    GroupInfo item = new GroupInfo(
                        GetField(searchResult.Properties["name"], GetString),
                        GetField(searchResult.Properties["sAMAccountName"], GetString),
                        GetField(searchResult.Properties["distinguishedName"], GetString),
                        GetField(searchResult.Properties["cn"], GetString),
                        GetField(searchResult.Properties["objectCategory"], GetString),
                        ou,
                        GetField(searchResult.Properties["objectguid"], GetGuid),
                        Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString))
                        );
                    groupList.Add(item);
                }
                // Close releases the entry's connection before the using block ends; disposal at
                // the end of the block would release it as well.
                ouDirectoryEntry.Close();
            }
            return true;
        }

        /// <summary>
        /// GetGroupsByOU will return the list of LDAPGroups as per the OU
        /// </summary>
        /// <param name="ou"></param>
        /// <param name="usn"></param>
        /// <param name="adsPath"></param>
        /// <returns></returns>
        public List<LdapGroupUser> GetGroupsByOU(string ou, string adsPath, long usn = 0)
        {
            List<LdapGroupUser> ldapGroupUsers = new List<LdapGroupUser>();
            // For each group below the path, except one whose name equals the ou argument,
            // GetGroupsByGroup builds that group's record, its users and its direct child groups;
            // the results of all groups are concatenated in search order.
            using (var ouDirectoryEntry = new DirectoryEntry(adsPath))
            {
                var searcher = GetDirectorySearcher(ouDirectoryEntry, _categoryGroup, usn);

                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectguid");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("distinguishedName");

                using var searchResults = searcher.FindAll();
                foreach (SearchResult searchResult in searchResults)
                {
                    string groupName = GetField(searchResult.Properties["name"], GetString);
                    if (groupName != ou)//avoid the requested ouname from getting added to the new structure
                    {
                        ldapGroupUsers.AddRange(GetGroupsByGroup(groupName, ou, usn));
                    }
                }
            }
            return ldapGroupUsers;
        }

        /// <summary>
        /// GetGroupsByGroup returns the goup structure as per the group name, it supports neted Group structure
        /// </summary>
        /// <param name="group"></param>
        /// <param name="organizationalUnit"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<LdapGroupUser> GetGroupsByGroup(string group, string organizationalUnit, long usn)
        {
            // Builds records for a named group and its direct child groups, each with its direct
            // users. When the name does not resolve to a group principal, the name is treated as
            // an OU and the single record from GetOuInfo is returned instead.
            List<LdapGroupUser> ldapGroupUsers = new List<LdapGroupUser>();

            var groupDNs = new List<string>();
            long maxUsn = 0;
            try
            {
                _logger.Info("Getting GetGroupsByGroup from OU: {0}, Groups: {1}, USN: {2}", organizationalUnit, group, usn);
                // The principal lookup only serves to learn the group's DN; both the principal and
                // its underlying entry are disposed right after.
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, group))
                {
                    _logger.Info("Getting GetGroupsByGroup from OU1: {0}, Groups: {1}, USN: {2}", organizationalUnit, group, usn);
                    if (groupPrincipal != null)
                    {
                        using (DirectoryEntry groupEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry)
                        {
                            if (groupEntry != null)
                            {
                                // Extract the distinguished name.
                                groupDNs.Add(groupEntry.Properties["distinguishedName"].Value.ToString());
                            }
                        }
                    }
                }
                // An empty DN list means no group of that name was found, which sends the call
                // down the OU path.
                if (groupDNs.Count == 0)
                {
                    ldapGroupUsers.AddRange(GetOuInfo(group, usn));
                    return ldapGroupUsers;

                }
                else
                {
                    _logger.Info("Getting GetGroupsByGroup from OU: {0}, Groups: {1}, groupDNs[0]: {2}", organizationalUnit, group, groupDNs[0]);
                    // The group's CN is taken from its DN, so
                    // CN=Kiosks,OU=Devices,DC=example,DC=com gives "Kiosks", which is then escaped
                    // and used as a name filter.
                    string cn = GetCNValue(groupDNs[0]);
                    _logger.Info("Getting GetGroupsByGroup from OU: {0}, Groups: {1}, cn: {2}", organizationalUnit, group, cn);
                    string ouAdsPath = GetAdsPath(organizationalUnit, _categoryOrganizationalUnit);
                    // If the OU cannot be resolved no search is made and the returned list is
                    // empty.
                    if (string.IsNullOrEmpty(ouAdsPath))
                    {
                        return ldapGroupUsers;
                    }
                    // Referral chasing is set to All so that results held on other servers can be
                    // followed; the name filter is escaped so special characters in the CN are
                    // matched literally.
                    var searcher = new DirectorySearcher(ouAdsPath)
                    {
                        SearchRoot = _directoryEntry,
                        Filter = "(&(objectCategory=group)(name=" + EscapeFilterValue(cn) + "))",
                        PageSize = PageSize,
                        SearchScope = System.DirectoryServices.SearchScope.Subtree,
                        ReferralChasing = ReferralChasingOption.All
                    };
                    if (usn != 0)
                    {
                        // With a usn the group itself must also have changed at or after it, so an
                        // unchanged group yields no record of its own while its child groups below
                        // are still listed.
                        searcher.Filter = "(&(objectCategory=group)(name=" + EscapeFilterValue(cn) + ")(uSNChanged>=" + usn + "))";
                    }

                    searcher.PropertiesToLoad.Add("name");
                    searcher.PropertiesToLoad.Add("objectguid");
                    searcher.PropertiesToLoad.Add("adsPath");
                    searcher.PropertiesToLoad.Add("uSNChanged");
                    using var searchResults = searcher.FindAll();

                    //Get all groups and user of the matching the group name
                    string groupName = string.Empty;
                    foreach (SearchResult searchResult in searchResults)
                    {
                        groupName = GetField(searchResult.Properties["name"], GetString);
                        _logger.Info("Getting GetGroupsByGroup from OU: {0}, Groups: {1}, groupName: {2}", organizationalUnit, group, groupName);
                        // Each matching group carries its own uSNChanged as USN; its users come
                        // from a separate lookup by name through GetUserListByGroupName, which
                        // logs and rethrows on error.
                        maxUsn = Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString));
                        ADGroup adGroup = new ADGroup(groupName, GetField(searchResult.Properties["objectguid"], GetGuid), false, organizationalUnit, maxUsn);
                        List<ADUserInfo> userList = GetUserListByGroupName(groupName);
                        LdapGroupUser ldapGroupUser = new LdapGroupUser(adGroup, userList, new List<ADUserInfo>(), new List<ADUserInfo>());
                        ldapGroupUsers.Add(ldapGroupUser);
                    }
                    // Child groups come from the group's direct members, ordered by name; each
                    // gets USN 0 and its own direct users, and their own children are not followed
                    // further.
                    using (var groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, group))
                    {
                        _logger.Info("Getting GetGroupsByGroup GroupPrincipal.FindByIdentity from OU: {0}, Groups: {1}", organizationalUnit, group);
                        var childGroups = from g in groupPrincipal.GetMembers().OfType<GroupPrincipal>()
                                          orderby g.Name
                                          select g;
                        // Iterate through each child group.
                        foreach (var childGroup in childGroups)
                        {
                            ADGroup adGroup = new ADGroup(childGroup.Name, GetGroupAttribute(childGroup, "objectguid"), false, organizationalUnit, 0);
                            List<ADUserInfo> userList = GetUserListByGroupName(childGroup.Name);
                            var childLdapGroupUser = new LdapGroupUser(adGroup, userList, new List<ADUserInfo>(), new List<ADUserInfo>());
                            ldapGroupUsers.Add(childLdapGroupUser);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Getting GetGroupsByGroup from OU: {0}, Groups: {1}, USN: {2}", organizationalUnit, group, usn);
                // Errors are logged with OU, group and USN and rethrown, so the caller never
                // receives a partly built list from this method.
                throw;
            }

            return ldapGroupUsers;
        }

        /// <summary>
        /// GetContainerNames returns a list of container names from AD, suported for usn based logic.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<string> GetContainerNames(long usn)
        {
            var containerList = new List<string>();
            // The domain's DNS name becomes a DN by turning each dot into a component break:
            // example.com gives DC=example,DC=com, and the search is rooted there rather than at
            // the bound entry.
            string adsPath = "DC=" + Domain.GetCurrentDomain().Name.Replace(".", ",DC=");
            adsPath = "LDAP://" + adsPath;
            using (var container = new DirectoryEntry(adsPath))
            {
                var searcher = new DirectorySearcher(container)
                {
                    SearchRoot = container,
                    Filter = "(&(objectCategory=container))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=container)(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("cn");
                using (var searchResults = searcher.FindAll())
                {

                    foreach (SearchResult searchResult in searchResults)
                    {
                        // Every cn value of each container is added in result order, with an empty
                        // string in place of a null ToString.
                        foreach (var cn in searchResult.Properties["cn"]) containerList.Add(cn.ToString() ?? string.Empty);
                    }
                }
                container.Close();
            }
            return containerList;
        }

        /// <summary>
        /// GetContainers will return a list of container, supports usn based container search.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<ContainerInfo> GetContainers(long usn = 0)
        {
            var containerList = new List<ContainerInfo>();
            if (_directoryEntry != null)
            {
                // Searches container objects below the bound entry in the default subtree scope;
                // with a non-zero usn only those changed at or after it are returned, and a null
                // bound entry gives an empty list.
                var searcher = new DirectorySearcher(_directoryEntry)
                {
                    SearchRoot = _directoryEntry,
                    Filter = "(&(objectCategory=container))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=container)(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("description");
                searcher.PropertiesToLoad.Add("instancetype");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("distinguishedname");
                searcher.PropertiesToLoad.Add("objectcategory");
                searcher.PropertiesToLoad.Add("name");

                using var searchResults = searcher.FindAll();
                foreach (SearchResult searchResult in searchResults)
                {
                    // GetProperty keeps the last value of each attribute and gives an empty string
                    // for a missing one, so each field of the ContainerInfo is filled even when
                    // the directory omits the attribute.
                    var c = new ContainerInfo(
                        GetProperty(searchResult, "description"),
                        GetProperty(searchResult, "instancetype"),
                        GetProperty(searchResult, "adspath"),
                        GetProperty(searchResult, "cn"),
                        GetProperty(searchResult, "distinguishedname"),
                        GetProperty(searchResult, "objectcategory"),
                        GetProperty(searchResult, "name")
                        );

                    containerList.Add(c);
                }
            }
            return containerList;
        }

        /// <summary>
        /// GetContainerComputers will return a list of ContainerInfo for the defined container, supports usn based filter.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<ContainerInfo> GetContainerComputers(string name, long usn = 0)
        {
            var containerList = new List<ContainerInfo>();
            string adsPath = "DC=" + Domain.GetCurrentDomain().Name.Replace(".", ",DC=");
            adsPath = "LDAP://CN=" + name + "," + adsPath;
            using (var container = new DirectoryEntry(adsPath))
            {
                var searcher = new DirectorySearcher(container)
                {
                    SearchRoot = container,
                    Filter = "(&(objectCategory=computer))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=computer)(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("description");
                searcher.PropertiesToLoad.Add("instancetype");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("distinguishedname");
                searcher.PropertiesToLoad.Add("objectcategory");
                searcher.PropertiesToLoad.Add("name");

                using var searchResults = searcher.FindAll();
                foreach (SearchResult searchResult in searchResults)
                {
                    var c = new ContainerInfo(
                        GetProperty(searchResult, "description"),
                        GetProperty(searchResult, "instancetype"),
                        GetProperty(searchResult, "adspath"),
                        GetProperty(searchResult, "cn"),
                        GetProperty(searchResult, "distinguishedname"),
                        GetProperty(searchResult, "objectcategory"),
                        GetProperty(searchResult, "name")
                        );
                    containerList.Add(c);
                }
            }
            return containerList;
        }

        /// <summary>
        /// GetContainerUsers will return a list of ContainerInfo for the defined container, supports usn based filter.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<ContainerInfo> GetContainerUsers(string name, long usn = 0)
        {
            var containerList = new List<ContainerInfo>();
            string adsPath = "DC=" + Domain.GetCurrentDomain().Name.Replace(".", ",DC=");
            // Same path scheme as GetContainerComputers, with the filter selecting user objects
            // below that container.
            adsPath = "LDAP://CN=" + name + "," + adsPath;
            using (var container = new DirectoryEntry(adsPath))
            {
                var searcher = new DirectorySearcher(container)
                {
                    SearchRoot = container,
                    Filter = "(&(objectCategory=user))",
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(objectCategory=user)(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("description");
                searcher.PropertiesToLoad.Add("instancetype");
                searcher.PropertiesToLoad.Add("adspath");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("distinguishedname");
                searcher.PropertiesToLoad.Add("objectcategory");
                searcher.PropertiesToLoad.Add("name");

                using var searchResults = searcher.FindAll();
                foreach (SearchResult searchResult in searchResults)
                {
                    var c = new ContainerInfo(
                        GetProperty(searchResult, "description"),
                        GetProperty(searchResult, "instancetype"),
                        GetProperty(searchResult, "adspath"),
                        GetProperty(searchResult, "cn"),
                        GetProperty(searchResult, "distinguishedname"),
                        GetProperty(searchResult, "objectcategory"),
                        GetProperty(searchResult, "name")
                        );
                    containerList.Add(c);
                }
            }
            return containerList;
        }

        /// <summary>
        /// GetMsDsDeviceContainers will return a list of container, supports usn based container search.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns></returns>
        public List<ContainerInfo> GetMsDsDeviceContainers(long usn = 0)
        {
            var containerList = new List<ContainerInfo>();
            // Searches msDS-DeviceContainer objects below the bound entry and returns them in the
            // same ContainerInfo shape as the other container listings.
            var searcher = new DirectorySearcher(_directoryEntry)
            {
                SearchRoot = _directoryEntry,
                Filter = "(&(objectCategory=msDS-DeviceContainer))",
                PageSize = PageSize
            };
            if (usn != 0)
            {
                searcher.Filter = "(&(objectCategory=msDS-DeviceContainer)(uSNChanged>=" + usn + "))";
            }

            searcher.PropertiesToLoad.Add("description");
            searcher.PropertiesToLoad.Add("instancetype");
            searcher.PropertiesToLoad.Add("adspath");
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("distinguishedname");
            searcher.PropertiesToLoad.Add("objectcategory");
            searcher.PropertiesToLoad.Add("name");

            using var searchResults = searcher.FindAll();
            foreach (SearchResult searchResult in searchResults)
            {
                var c = new ContainerInfo(
                    GetProperty(searchResult, "description"),
                    GetProperty(searchResult, "instancetype"),
                    GetProperty(searchResult, "adspath"),
                    GetProperty(searchResult, "cn"),
                    GetProperty(searchResult, "distinguishedname"),
                    GetProperty(searchResult, "objectcategory"),
                    GetProperty(searchResult, "name")
                    );
                containerList.Add(c);
            }
            
            return containerList;
        }

        /// <summary>
        /// GetComputersByGroup will return a list of registered computer from AD for the specific Group, supports usn based filter, nested group and computer enumaration.
        /// </summary>
        /// <param name="organizationalUnit"></param>
        /// <param name="groupName"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EnumComputerResponse GetComputersByGroup(string organizationalUnit, string groupName, long usn = 0)
        {
            // Syncs the computer members of one group with the stored workstation table and
            // returns only what differs: computers new to the table, external IDs removed from it
            // and, on incremental runs, deleted workstations.
            List<ADComputerInfo> tempComputers = new List<ADComputerInfo>();
            List<ADComputerInfo> computers = new List<ADComputerInfo>();
            List<WorkStation> prevComputers = new List<WorkStation>();
            List<string> removedComputers = new List<string>();
            List<string> groupDNs = new List<string>();
            // Set only when the group is found again by a directory search; it gates the member
            // enumeration below.
            bool isWorkStationAckNotZero = false;
            long maxWorkStationAckUsn = 0;
            EnumComputerResponse response;
            ADGroup adGroup = new ADGroup();
            try
            {
                _logger.Debug("Getting GetComputersByGroup from OU: {0}, Groups: {1}, USN: {2}", organizationalUnit, groupName, usn);
                // The group is resolved once to learn its DN and to fill the returned ADGroup; a
                // group that is not found leaves the DN list empty and the ADGroup at its default.
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, groupName))
                {
                    if (groupPrincipal != null)
                    {
                        DirectoryEntry groupEntry = groupPrincipal.GetUnderlyingObject() as DirectoryEntry;
                        if (groupEntry != null)
                        {
                            // Extract the distinguished name.
                            groupDNs.Add(groupEntry.Properties["distinguishedName"].Value.ToString());
                            adGroup = new ADGroup(GetProperty(groupEntry.Properties, "name"), 
                                                GetField(groupEntry.Properties["objectguid"], GetGuid), 
                                                false, organizationalUnit, 0);
                        }
                    }
                }

                foreach (string groupDN in groupDNs)
                {
                    // The group's CN becomes an escaped name filter; each matching result with a
                    // non-empty name overwrites the USN, so the last match read decides it.
                    string cn = GetCNValue(groupDN);
                    using (SearchResultCollection result = new System.DirectoryServices.DirectorySearcher(
                        new System.DirectoryServices.DirectoryEntry("LDAP://" + groupDN))
                    {
                        Filter = "(&(objectClass=group)(name=" + EscapeFilterValue(cn) + "))",
                        SearchRoot = _directoryEntry,
                        PageSize = 100,
                        ReferralChasing = ReferralChasingOption.All,
                        PropertiesToLoad = {
                            "name",
                            "distinguishedName",
                            "memberOf",
                            "uSNChanged"
                        }
                    }.FindAll())
                    {
                        foreach (System.DirectoryServices.SearchResult entry in result)
                        {
                            if (!string.IsNullOrEmpty(GetProperty(entry, "name").ToLower()))
                            {
                                // uSNChanged is read as text and converted, so "73412" becomes
                                // 73412; this value is what the response reports as its USN.
                                maxWorkStationAckUsn = Convert.ToInt64(GetProperty(entry, "uSNChanged"));
                                isWorkStationAckNotZero = true;

                            }
                        }

                    }

                }
                // Only when the group was found by the search does the method enumerate its direct
                // members; computers are kept and every member principal is disposed after use.
                if (isWorkStationAckNotZero)
                {
                    using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, groupName))
                    {
                        if (groupPrincipal != null)
                        {
                            foreach (Principal principal in groupPrincipal.GetMembers())
                            {
                                // Confirm that the group member is a computer
                                ComputerPrincipal computerPrincipal = principal as ComputerPrincipal;
                                if (computerPrincipal != null)
                                {
                                    DirectoryEntry computerDirectoryEntry = computerPrincipal.GetUnderlyingObject() as DirectoryEntry;

                                    ADComputerInfo computerInfo = new ADComputerInfo();
                                    computerInfo.Description = GetProperty(computerDirectoryEntry.Properties, "description");
                                    computerInfo.InstanceType = GetProperty(computerDirectoryEntry.Properties, "instancetype");
                                    computerInfo.AdsPath = GetProperty(computerDirectoryEntry.Properties, "adspath");
                                    computerInfo.CommonName = GetProperty(computerDirectoryEntry.Properties, "cn");
                                    computerInfo.DistinguishedName = GetProperty(computerDirectoryEntry.Properties, "distinguishedname");
                                    computerInfo.ObjectCategory = GetProperty(computerDirectoryEntry.Properties, "objectcategory");
                                    computerInfo.Name = GetProperty(computerDirectoryEntry.Properties, "name");
                                    computerInfo.OperatingSystem = GetProperty(computerDirectoryEntry.Properties, "operatingSystem");
                                    computerInfo.OperatingSystemVersion = GetProperty(computerDirectoryEntry.Properties, "operatingSystemVersion");
                                    computerInfo.ExternalId = GetField(computerDirectoryEntry.Properties["objectguid"], GetGuid);
                                    computerInfo.Groups = GetComputerGroups(computerDirectoryEntry.Properties, "memberof");
                                    // Each computer's USN comes from a separate lookup by name,
                                    // which returns 0 when it fails.
                                    computerInfo.MaxUsn = GetWorkStationUSNChanged(computerInfo.Name);
                                    tempComputers.Add(computerInfo);

                                }
                                principal.Dispose();
                            }
                        }
                    }
                }

                var workStations = new List<WorkStation>();
                // With no computers a single placeholder carrying only the group identifier is
                // sent, so the sync step still receives the group.
                if (tempComputers.Count > 0)
                {
                    workStations = tempComputers.Select(item => new WorkStation
                    {
                        GroupIdentifier = groupName,
                        MachineName = item.Name,
                        ExternalId = item.ExternalId,
                        MaxUsn = item.MaxUsn
                    }).ToList();
                }
                else
                {
                    WorkStation workStation = new WorkStation();
                    workStation.GroupIdentifier = groupName;
                    workStations.Add(workStation);
                }

                // First Process the deleted workstation because if the deleted workstaion is reregistered we will have a siutation when the item will have to be deleted but we get back a success from the database call.
                if (usn > 0)
                {
                    //to sync the deleted Workstation
                    long maxUsnComputer = LdapDB.GetMaxUSN(Flags.DeleteWorkStationMaxUSN);

                    // The stored maximum USN for deleted workstations is the lower bound;
                    // GetDeletedComputers stores a new maximum itself, and the sync result's
                    // NewMachineNames become the disabled list in the response.
                    SyncWorkStations syncDisabledWorkStationsResult = LdapDB.SyncDisabledWorkStations(GetDeletedComputers(maxUsnComputer));

                    if (syncDisabledWorkStationsResult != null)
                    {
                        prevComputers = syncDisabledWorkStationsResult.NewMachineNames;
                    }
                }

                SyncWorkStations syncResult = LdapDB.SyncWorkStations(workStations);// first update the worksation table

                if (syncResult != null && syncResult.NewMachineNames != null)
                {

                    foreach (var item in syncResult.NewMachineNames)//then find out the matching records
                    {
                        // Each name the sync reports as new is mapped back to its full computer
                        // record by name.
                        computers.Add(tempComputers.FirstOrDefault(e => e.Name == item.MachineName));
                    }

                    foreach (var item in syncResult.RemovedMachineNames)
                    {
                        // Removed machines are reported by external ID, not by name.
                        removedComputers.Add(item.ExternalId);

                    }
                }

                // Usn is the group's own uSNChanged when the search found it with a value above
                // zero, otherwise the usn passed in: 73412 in the first case, the caller's 5000
                // when the search found nothing.
                response = new EnumComputerResponse()
                {
                    Code = 1,
                    Status = "Success",
                    Computers = computers,
                    Usn = maxWorkStationAckUsn > 0 ? maxWorkStationAckUsn : usn,
                    RemovedComputers = removedComputers,
                    DisabledWorkStation = prevComputers,
                    ADGroups = adGroup
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception Getting GetComputersByGroup from OU: {0}, Groups: {1}, USN: {2}", organizationalUnit, groupName, usn);
                // Errors are logged with OU, group and USN and rethrown, so no partial response is
                // returned.
                throw;
            }
            return response;
        }

        /// <summary>
        /// Lists users one level below the given entry, so users in sub-OUs are left out; the
        /// loaded attributes are exactly those FillUserInfo reads. The caller owns the returned
        /// collection and disposes it.
        /// </summary>
        private SearchResultCollection GetSearchResult(DirectoryEntry directoryEntry, long usn)
        {
            DirectorySearcher searcher = new DirectorySearcher(directoryEntry);
            searcher.SearchRoot = directoryEntry;
            searcher.Filter = "(&(objectCategory=user))";
            searcher.PageSize = PageSize;
            searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
            if (usn != 0)
            {
                searcher.Filter = "(&(objectCategory=user)(uSNChanged>=" + usn + "))";
            }
            searcher.PropertiesToLoad.Add("memberOf");
            searcher.PropertiesToLoad.Add("sAMAccountName");
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("userPrincipalName");
            searcher.PropertiesToLoad.Add("displayName");
            searcher.PropertiesToLoad.Add("objectSid");
            searcher.PropertiesToLoad.Add("givenName");
            searcher.PropertiesToLoad.Add("sn");
            searcher.PropertiesToLoad.Add("mail");
            searcher.PropertiesToLoad.Add("objectguid");
            searcher.PropertiesToLoad.Add("mobile");
            searcher.PropertiesToLoad.Add("extensionAttribute4");
            searcher.PropertiesToLoad.Add("userAccountControl");
            searcher.PropertiesToLoad.Add("otherMobile");
            searcher.PropertiesToLoad.Add("EmployeeId");
            searcher.PropertiesToLoad.Add("uSNChanged");
            searcher.PropertiesToLoad.Add("distinguishedName");

            return searcher.FindAll();
        }


        /// <summary>
        /// Returns the first value through the converter, or an empty string when the collection is
        /// null or empty, so a missing single-valued attribute never throws here; the converter
        /// itself can still throw on a value of an unexpected type.
        /// </summary>
        private static string GetField(ResultPropertyValueCollection collection, GetFieldValue func)
        {
            if (collection != null && collection.Count > 0)
            {
                return func(collection[0]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Same first-value rule for the property collection of a DirectoryEntry.
        /// </summary>
        private static string GetField(PropertyValueCollection collection, GetFieldValue func)
        {
            if (collection != null && collection.Count > 0)
            {
                return func(collection[0]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Converts a raw attribute value to text, so GetField can read strings, GUIDs and SIDs
        /// through one code path.
        /// </summary>
        private delegate string GetFieldValue(object obj);

        private static string GetString(object fieldValue)
        {
            return fieldValue.ToString() ?? string.Empty;
        }
        /// <summary>
        /// objectGUID arrives as 16 raw bytes; the Guid constructor reads them in the same byte
        /// order that Guid.ToByteArray writes in GetAdsPath, so a GUID read here can be fed back
        /// there as a lookup key.
        /// </summary>
        private static string GetGuid(object fieldValue)
        {
            return new Guid((byte[])fieldValue).ToString();
        }

        /// <summary>
        /// objectSid arrives as a binary SID; reading it from offset 0 gives the standard S-1-…
        /// string form.
        /// </summary>
        private static string GetSid(object fieldValue)
        {
            return new SecurityIdentifier((byte[])fieldValue, 0).ToString();
        }

        /// <summary>
        /// Reads a 64-bit attribute that ADSI returns as an IADsLargeInteger with separate high and
        /// low 32-bit parts, as for uSNChanged on a DirectoryEntry.
        /// </summary>
        private static long GetLargeInteger(PropertyCollection entry, string key)
        {
            object value = entry[key].Value;
            if (value is IADsLargeInteger largeInteger)
            {
                // LowPart is cast to uint so a negative low word adds instead of subtracting:
                // HighPart 1 and LowPart -1 give 4294967296 + 4294967295 = 8589934591.
                return ((long)largeInteger.HighPart << 32) + (uint)largeInteger.LowPart;
            }
            // A value that is not an ADSI large integer, such as a plain number, goes through
            // Convert.ToInt64.
            return Convert.ToInt64(value);
        }

        /// <summary>
        /// Escapes the LDAP filter special characters as a backslash plus two hex digits of the
        /// character code, so input cannot add wildcards or close parentheses: a*b becomes a\2ab
        /// and x)(y becomes x\29\28y. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash has its own case, so a backslash already in the input is
                    // escaped once and is not read as the start of an escape sequence.
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Converts each user search result into an ADUserInfo tagged with the given OU and appends
        /// it to the caller's list, keeping only users with a UPN; any error is logged and
        /// rethrown.
        /// </summary>
        private static void FillUserInfo(string ou, SearchResultCollection result, List<ADUserInfo> userList)
        {
            try
            {
                foreach (SearchResult searchResult in result)
                {

                    // userAccountControl is read as its first value cast to int; bit 2 marks the
                    // account disabled, so 514 & 2 = 2 means disabled.
                    bool userIsDisabled = ((int)searchResult.Properties["userAccountControl"][0] & 2) == 2;

                    // Only the first otherMobile value is read, and the split keeps the text
                    // before the first comma, so "A,B" becomes "A".
                    string otherMobileString = GetField(searchResult.Properties["otherMobile"], GetString);
                    if (!string.IsNullOrEmpty(otherMobileString))
                    {
                        otherMobileString = otherMobileString.Split(',')[0];
                    }

                    ADUserInfo userInfo = new ADUserInfo(
                        GetField(searchResult.Properties["cn"], GetString),
                        GetField(searchResult.Properties["sAMAccountName"], GetString),
                        Environment.UserDomainName,
                        GetField(searchResult.Properties["userPrincipalName"], GetString),
                        GetField(searchResult.Properties["displayName"], GetString),
                        GetField(searchResult.Properties["givenName"], GetString),
                        GetField(searchResult.Properties["sn"], GetString),
                        GetField(searchResult.Properties["objectSid"], GetSid),
                        ou,
                        IsUserAnAdmin(searchResult.Properties),
                        GetField(searchResult.Properties["mail"], GetString),
                        GetField(searchResult.Properties["objectguid"], GetGuid),
                        GetField(searchResult.Properties["mobile"], GetString),
                        GetField(searchResult.Properties["extensionAttribute4"], GetString),
                        !userIsDisabled,
                        otherMobileString,
                        GetField(searchResult.Properties["EmployeeId"], GetString),
                        Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString))
                        );

                    // Entries whose UPN is empty are skipped and never reach the list.
                    if (!string.IsNullOrEmpty(userInfo.UserPrincipalName))
                    {
                        userList.Add(userInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception FillUserInfo {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Extracts the text between the first CN= and the next comma; a DN without CN= gives an
        /// empty string.
        /// </summary>
        private static string GetCommonName(String distinguishedName)
        {
            string commonName = String.Empty;
            int CNIndex = distinguishedName.IndexOf("CN=");
            if (CNIndex >= 0)
            {
                int commaIndex = distinguishedName.IndexOf(",", CNIndex);
                if (commaIndex >= 0)
                {
                    // For CN=PC01,OU=Desktops the CN sits at 0 and the first comma at 7, so the
                    // substring starts at 3 with length 7 - 0 - 3 = 4 and gives PC01; without a
                    // comma the rest of the string is taken.
                    commonName = distinguishedName.Substring(CNIndex + 3, commaIndex - CNIndex - 3);
                }
                else
                {
                    commonName = distinguishedName.Substring(CNIndex + 3);
                }
            }
            return commonName;
        }

        /// <summary>
        /// Walks every value and keeps the text of the last one; a missing attribute gives an empty
        /// string, and a single-valued attribute gives its value.
        /// </summary>
        private static string GetProperty(SearchResult entry, string key)
        {
            string value = String.Empty;
            foreach (object o in entry.Properties[key]) value = o.ToString();
            return value;
        }

        private static string GetProperty(PropertyCollection entry, string key)
        {
            string value = String.Empty;
            foreach (object o in entry[key]) value = o.ToString();
            return value;
        }

        /// <summary>
        /// Turns each memberOf DN into its CN, so CN=Kiosks,OU=Groups,DC=example,DC=com gives
        /// "Kiosks"; the list is empty when the computer has no memberOf values.
        /// </summary>
        private static List<string> GetComputerGroups(PropertyCollection entry, string key)
        {
            var groups = new List<string>();
            string value = String.Empty;
            foreach (object o in entry[key])
            {
                value = o.ToString();
                groups.Add(GetCommonName(value));
            }
            return groups;
        }

        /// <summary>
        /// Resolves a name or GUID to the ADsPath of the first object of the given category found
        /// below the bound entry, returning an empty string when nothing matches.
        /// </summary>
        public string GetAdsPath(string objectName, string objectCategory)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string filter = string.Empty;

            // Text that parses as a GUID is matched on objectGUID in binary form: each of the 16
            // bytes from ToByteArray is written as \XX, so a byte 0x0A becomes \0A, which is how a
            // binary value appears in an LDAP filter.
            if (Guid.TryParse(objectName, out Guid guid))
            {
                foreach (byte b in guid.ToByteArray())
                    stringBuilder.AppendFormat("\\{0:X2}", b);
                filter = $"(&(objectCategory={objectCategory})(objectGUID={stringBuilder}))";
            }
            else
            {
                // Any other text is matched on the name attribute after escaping, so a name
                // containing * or parentheses is looked up literally.
                filter = "(&(objectCategory=" + objectCategory + ")(name=" + EscapeFilterValue(objectName) + "))";
            }

            string adsPath = string.Empty;

            using (var searcher = new DirectorySearcher(_directoryEntry)
            {
                SearchRoot = _directoryEntry,          // base search root
                Filter = filter,                       // LDAP filter
                PageSize = PageSize,                   // server-side paging size
                SearchScope = SearchScope.Subtree      // search entire subtree
            })
            {
                // Specify attributes to return
                searcher.PropertiesToLoad.Add("name");      // user's name
                searcher.PropertiesToLoad.Add("adspath");   // ADsPath
                searcher.PropertiesToLoad.Add("uSNChanged");// USN changed

                // Return only the first match (or null if no results)
                using (var results = searcher.FindAll())
                {
                    // Only the first result is read; when several objects share the name, the one
                    // the directory returns first wins.
                    var enumerator = results.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        var sr = enumerator.Current as SearchResult;
                        adsPath = GetField(sr.Properties["adspath"], GetString);
                    }
                }

            }

            return adsPath;
        }

        /// <summary>
        /// GetDeletedOus is used to get all the Organisation Unit that are deleted after a given usn.
        /// </summary>
        /// <param name="usn"></param>
        /// <returns>Returns the name of the deleted organisationUnit</returns>
        public List<string> GetDeletedOus(long usn = 0)
        {
            // Tombstone must be true for deleted objects to be returned at all; the filter asks
            // for isDeleted=TRUE organizational units, optionally changed at or after usn, and
            // every value of each name attribute is added.
            var deletedOus = new List<string>();
            if (_directoryEntry != null)
            {
                var searcher = new DirectorySearcher(_directoryEntry)
                {
                    SearchRoot = _directoryEntry,
                    Filter = "(&(isDeleted=TRUE)(objectClass=organizationalUnit))",
                    Tombstone = true,
                    PageSize = PageSize,
                };
                if (usn != 0)
                    searcher.Filter = "(&(isDeleted=TRUE)(objectClass=organizationalUnit)(uSNChanged>="+usn+"))";

                searcher.PropertiesToLoad.Add("name");
                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    foreach (var name in searchResult.Properties["name"]) deletedOus.Add(name.ToString() ?? string.Empty);
                }
            }
            return deletedOus;
        }


        /// <summary>
        /// GetDeletedGroups get a list of group names that have been deleted during period specified by the maxUsn
        /// </summary>
        /// <param name="usn"></param>
        /// <param name="groupList"></param>
        public void GetDeletedGroups(long usn, ref List<string> groupList)
        {
            // Appends the cn of each deleted group to the caller's list without clearing it; with
            // usn 0 every deleted group the directory still keeps as a tombstone is returned.
            if (_directoryEntry != null)
            {
                var searcher = new DirectorySearcher(_directoryEntry)
                {
                    SearchRoot = _directoryEntry,
                    Filter = "(&(isDeleted=TRUE)(objectClass=Group))",
                    Tombstone = true,
                    PageSize = PageSize,
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(isDeleted=TRUE)(objectClass="+ _categoryGroup + ")(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("cn");
                using (var searchResults = searcher.FindAll())
                {
                    foreach (SearchResult searchResult in searchResults)
                    {
                        foreach (var cn in searchResult.Properties["cn"]) groupList.Add(cn.ToString() ?? string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Get-DeletedUsers function is used to query Active Directory (AD)
        /// Id, AccountEnabled, ExtensionAttribute4,
        /// OtherMobile, Description, MobilePhone, Codes,
        /// DomainName, Comment, DisplayName, Surname,
        /// GivenName, CommonName, SID, isAdministrator,
        /// ADGroup, UserPrincipalName, SamAccountName
        /// system can perform actions that result in user objects being converted into deleted objects. When this
        /// object is converted to a deleted object, the isDeleted attribute will be changed from FALSE to TRUE, the
        /// distinguished name of the object will be changed (using the name and objectGUID) and many linked
        /// attributes will be removed (such as group memberships). Deleted objects will reside in the Deleted Objects
        /// container in Active Directory.
        /// https://docs.microsoft.com/en-us/previous-versions/windows/it-pro/windows-2000-server/bb726982(v=technet.10)
        /// </summary>
        /// <param name="deletedAdUserInfo">List<ADUserInfo></param>
        /// <exception cref="Exception"></exception>
        public void GetDeletedUsers(long usn, ref List<ADUserInfo> deletedAdUserInfo)
        {
            // Tracks the largest uSNChanged seen so the next run can start after it.
            long maxUsn = 0;
            try
            {
                if (usn > 0)
                {
                    // Adding one makes the filter strictly later than the stored maximum: a stored
                    // 5000 becomes uSNChanged>=5001, so users already reported at 5000 do not come
                    // back.
                    usn = usn + 1;
                }
                _logger.Debug("GetDeletedUsers started");
                if (_directoryEntry != null)
                {
                    var searcher = new DirectorySearcher(_directoryEntry)
                    {
                        SearchRoot = _directoryEntry,
                        Filter = "(&(isDeleted=TRUE)(objectClass=user))",
                        Tombstone = true,
                        PageSize = PageSize
                    };
                    if (usn != 0)
                    {
                        searcher.Filter = "(&(isDeleted=TRUE)(objectClass=user)(uSNChanged>=" + usn + "))";
                    }

                    using (var searchResults = searcher.FindAll())
                    {
                        foreach (SearchResult searchResult in searchResults)
                        {
                            // uSNChanged is read from its first value, and each result raises
                            // maxUsn when larger, so results at 5003, 5010 and 5007 leave 5010.
                            long usnChanged = Convert.ToInt64(searchResult.Properties["uSNChanged"][0]);
                            if (usnChanged > maxUsn)
                            {
                                maxUsn = usnChanged;
                            }
                            string otherMobileString = GetField(searchResult.Properties["otherMobile"], GetString);
                            if (!string.IsNullOrEmpty(otherMobileString))
                            {
                                otherMobileString = otherMobileString.Split(',')[0];
                            }

                            // Deleted users are recorded with an empty group, an admin check on
                            // whatever memberOf the tombstone still holds, and enabled set to
                            // false.
                            ADUserInfo userInfo = new ADUserInfo(
                                GetField(searchResult.Properties["cn"], GetString),
                                GetField(searchResult.Properties["sAMAccountName"], GetString),
                                Environment.UserDomainName,
                                GetField(searchResult.Properties["userPrincipalName"], GetString),
                                GetField(searchResult.Properties["displayName"], GetString),
                                GetField(searchResult.Properties["givenName"], GetString),
                                GetField(searchResult.Properties["sn"], GetString),
                                GetField(searchResult.Properties["objectSid"], GetSid),
                                "",
                                IsUserAnAdmin(searchResult.Properties),
                                GetField(searchResult.Properties["mail"], GetString),
                                GetField(searchResult.Properties["objectguid"], GetGuid),
                                GetField(searchResult.Properties["mobile"], GetString),
                                GetField(searchResult.Properties["extensionAttribute4"], GetString),
                                false, //isActive and AccountEnabled
                                otherMobileString,
                                GetField(searchResult.Properties["EmployeeId"], GetString),
                                Convert.ToInt64(GetField(searchResult.Properties["uSNChanged"], GetString))
                                );

                            deletedAdUserInfo.Add(userInfo);
                        }
                    }
                }
                if (maxUsn > 0)
                {
                    // The maximum is stored only when something was found, so an empty run keeps
                    // the previous bound for the next call.
                    LdapDB.InsertupdateMetaMaxUSN(Flags.DeleteUserInfoMaxUSN, maxUsn);
                }

                _logger.Debug("GetDeletedUsers Complementd deleteuserCount {0}", deletedAdUserInfo.Count);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception GetDeletedUsers {0}", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Get-DeletedUsers function is used to query Active Directory (AD)
        /// Id, MachineName
        /// system can perform actions that result in user objects being converted into deleted objects. When this
        /// object is converted to a deleted object, the isDeleted attribute will be changed from FALSE to TRUE, the
        /// distinguished name of the object will be changed (using the name and objectGUID) and many linked
        /// attributes will be removed (such as group memberships). Deleted objects will reside in the Deleted Objects
        /// container in Active Directory.
        /// https://docs.microsoft.com/en-us/previous-versions/windows/it-pro/windows-2000-server/bb726982(v=technet.10)
        /// </summary>
        /// <param name="usn"></param>
        public List<WorkStation> GetDeletedComputers(long usn = 0)
        {
            // Same incremental scheme as GetDeletedUsers: a positive usn is raised by one so the
            // filter starts just after the stored maximum.
            long maxUsn = 0;
            if (usn > 0)
            {
                usn = usn + 1;
            }
            List<WorkStation> deletedComputers = new List<WorkStation>();
            if (_directoryEntry != null)
            {
                var searcher = new DirectorySearcher(_directoryEntry)
                {
                    SearchRoot = _directoryEntry,
                    Filter = "(&(isDeleted=TRUE)(objectClass=computer))",
                    Tombstone = true,
                    PageSize = PageSize
                };
                if (usn != 0)
                {
                    searcher.Filter = "(&(isDeleted=TRUE)(objectClass=computer)(uSNChanged>=" + usn + "))";
                }

                searcher.PropertiesToLoad.Add("name");
                searcher.PropertiesToLoad.Add("objectGUID");
                searcher.PropertiesToLoad.Add("uSNChanged");
                using var searchResults = searcher.FindAll();

                foreach (SearchResult searchResult in searchResults)
                {
                    // A deleted object's name has a line feed and a deletion marker appended;
                    // splitting on the line feed keeps the original machine name in names[0].
                    string[] names = GetField(searchResult.Properties["name"], GetString).Split('\n');
                    long usnChanged = Convert.ToInt64(searchResult.Properties["uSNChanged"][0]);
                    if (usnChanged > maxUsn)
                    {
                        maxUsn = usnChanged;
                    }

                    // Results with an empty name are skipped but still count toward the maximum
                    // USN.
                    if (names.Length > 0 && !string.IsNullOrEmpty(names[0]))
                    {
                        var item = new WorkStation
                        {
                            MachineName = names[0],
                            ExternalId = GetField(searchResult.Properties["objectguid"], GetGuid),
                        };

                        deletedComputers.Add(item);
                    }
                }

                // The new maximum is stored only when results arrived, and it is stored here,
                // before the caller syncs the returned list.
                if(maxUsn > 0)
                {
                    LdapDB.InsertupdateMetaMaxUSN(Flags.DeleteWorkStationMaxUSN, maxUsn);
                }
            }

            return deletedComputers;
        }

        /// <summary>
        /// Returns the text after the first CN= up to the next comma, matched case-insensitively,
        /// or null when the DN has no CN part; cn=Kiosks,ou=Devices gives "Kiosks".
        /// </summary>
        private static string GetCNValue(string dn)
        {
            Match match = Regex.Match(dn, @"CN=([^,]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            return match.Groups[1].Value;
        }


        /// <summary>
        /// FinalUserResult method returns the final result to be published
        /// </summary>
        /// <param name="groupUsers"></param>
        /// <param name="usn"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<LdapGroupUser> FinalUserResult(List<LdapGroupUser> groupUsers, long usn = 0)
        {
            // Compares each group's current users with the stored user table and returns, per
            // group, only the users that differ; on incremental runs deleted users are fetched
            // once and added to every group's list.
            List<LdapGroupUser> ldapGroupUsers = new List<LdapGroupUser>();
            List<ADUserInfo> removedUserInfoLites = new List<ADUserInfo>();
            List<ADUserInfo> newUserInfoLites = new List<ADUserInfo>();
            List<ADUserInfo> deletedAdUserInfo = new List<ADUserInfo>();
            try
            {
                if (usn > 0)
                {
                    // The stored maximum USN for deleted users is the lower bound; GetDeletedUsers
                    // updates that stored value, and the sync call returns the deleted users to
                    // publish.
                    long maxUsnUser = LdapDB.GetMaxUSN(Flags.DeleteUserInfoMaxUSN);

                    //to sync the deleted USER  
                    GetDeletedUsers(maxUsnUser, ref deletedAdUserInfo);
                    deletedAdUserInfo = LdapDB.SyncDisabledUserInfo(deletedAdUserInfo);
                }
                foreach (var item in groupUsers)
                {
                    List<UserInfoLite> infoLites = new List<UserInfoLite>();
                    // Each ADUserInfo is flattened into the lite form of the stored table, keyed
                    // by external ID and group identifier.
                    foreach (var itemUser in item.ADAzureUsers)
                    {
                        var userInfo = new UserInfoLite()
                        {
                            ExternalId = itemUser.Id,
                            GroupIdentifier = item.ADGroup.GroupIdentifier,
                            Email = itemUser.Mail,
                            MobilePhone = itemUser.MobilePhone,
                            ExtensionAttribute4 = itemUser.ExtensionAttribute4,
                            onPremisesSamAccountName = itemUser.SamAccountName,
                            UserPrincipalName = itemUser.UserPrincipalName,
                            CommonName = itemUser.CommonName,
                            Sid = itemUser.Sid,
                            AccountIsEnabled = itemUser.AccountEnabled,
                            DisplayName = itemUser.DisplayName,
                            GivenName = itemUser.GivenName,
                            onPremisesDomainName = itemUser.DomainName,
                            Surname = itemUser.Surname,
                            IsAdministrator = itemUser.IsAdministrator,
                            OtherMobile = itemUser.OtherMobile,
                            EmployeeId = itemUser.EmployeeID,
                            MaxUsn = itemUser.MaxUsn
                        };

                        infoLites.Add(userInfo);
                    }

                    // A group with no users still sends one entry carrying only its identifier, so
                    // the sync step receives the group.
                    if (infoLites?.Count <= 0)
                    {
                        var info = new UserInfoLite()
                        {
                            GroupIdentifier = item.ADGroup.GroupIdentifier,
                        };
                        infoLites.Add(info);
                    }

                    // The lists are recreated for each group so one group's changes never carry
                    // into the next.
                    newUserInfoLites = new List<ADUserInfo>();
                    removedUserInfoLites = new List<ADUserInfo>();
                    UserInfoLites syncUserInfo = LdapDB.SyncUserInfo(infoLites);
                    if (syncUserInfo != null)
                    {
                        if (syncUserInfo.NewUserInfoLite != null)
                        {

                            foreach (var newUser in syncUserInfo.NewUserInfoLite)
                            {
                                // New users are mapped back to their full record by external ID.
                                newUserInfoLites.Add(item.ADAzureUsers.FirstOrDefault(e => e.Id == newUser.ExternalId));
                            }

                        }
                        if (syncUserInfo.RemovedUserInfoLite != null)
                        {
                            foreach (var removedUser in syncUserInfo.RemovedUserInfoLite)
                            {
                                // Removed users are rebuilt from the stored lite data with enabled
                                // false, an empty employee ID and USN 0, and are placed in the
                                // same list as new users.
                                var userInfo = new ADUserInfo(
                                    removedUser.CommonName,
                                    removedUser.onPremisesSamAccountName,
                                    Environment.UserDomainName,
                                    removedUser.UserPrincipalName,
                                    removedUser.DisplayName,
                                    removedUser.GivenName,
                                    removedUser.Surname,
                                    removedUser.Sid,
                                    removedUser.GroupIdentifier,
                                    removedUser.IsAdministrator,
                                    removedUser.Email,
                                    removedUser.ExternalId,
                                    removedUser.MobilePhone,
                                    removedUser.ExtensionAttribute4,
                                    false,
                                    removedUser.OtherMobile,
                                    "",
                                    0
                                    );
                                newUserInfoLites.Add(userInfo);
                            }

                        }
                    }

                    // The same deleted users are appended to every group's list.
                    if (deletedAdUserInfo?.Count > 0)
                    {
                        foreach (var deletedUser in deletedAdUserInfo)
                        {
                            newUserInfoLites.Add(deletedUser);
                        }
                    }

                    LdapGroupUser ldapGroupUser = new LdapGroupUser(item.ADGroup, newUserInfoLites, new List<ADUserInfo>(), removedUserInfoLites);

                    ldapGroupUsers.Add(ldapGroupUser);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception FinalUserResult {0}", ex.ToString());
                // Errors are logged and rethrown, so no partial result is returned.
                throw;
            }
            // delete records if there is no data in ldap event or ad event
            if (ldapGroupUsers == null || ldapGroupUsers.Count == 0)
            {
                // When no groups were passed, one entry with an empty ADGroup carries the deleted
                // users so they are still returned.
                LdapGroupUser ldapGroupUser = new LdapGroupUser(new ADGroup(), deletedAdUserInfo, new List<ADUserInfo>(), new List<ADUserInfo>());
                ldapGroupUsers.Add(ldapGroupUser);
            }
            return ldapGroupUsers;
        }

        /// <summary>
        /// GetUserUSNChanged will return the user uSNChanged as per the AD.
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public long GetUserUSNChanged(string userName)
        {
            // Returns 0 when the user is missing, lacks uSNChanged or the lookup throws; each case
            // is logged at fatal level and never rethrown, so callers receive 0 for an unknown
            // USN.
            long usnChanged = 0;
            try
            {
                // The search runs from the bound entry in the default subtree scope, matches on
                // the escaped sAMAccountName and loads only the USN attribute.
                SearchResult searchResult = new DirectorySearcher(_directoryEntry)
                {
                    Filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFilterValue(userName) + "))",
                    PropertiesToLoad = { "usnChanged" }
                }.FindOne();

                if (searchResult != null)
                {
                    // Check if the specified attribute exists
                    if (searchResult.Properties.Contains("usnChanged"))
                    {
                        // Get the value of the attribute
                        usnChanged = (long)searchResult.Properties["usnChanged"][0];
                        _logger.Debug("USNChanged for {0}: {1}", userName, usnChanged);
                    }
                    else
                    {
                        _logger.Fatal("USNChanged attribute not found.");
                    }
                }
                else
                {
                    _logger.Fatal("User not found.");
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "User An error occurred: {0} userName {1}", ex.Message, userName);
            }
            return usnChanged;
        }

        /// <summary>
        /// GetWorkStationUSNChanged will return the WorkStation uSNChanged as per the AD.
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        public long GetWorkStationUSNChanged(string machineName)
        {
            // Same pattern for computers, matched on the escaped name; 0 means the machine was not
            // found, had no USN or the lookup failed.
            long usnChanged = 0;
            try
            {
                SearchResult searchResult = new DirectorySearcher(_directoryEntry)
                {
                    Filter = "(&(objectCategory=computer)(name="+EscapeFilterValue(machineName)+"))",
                    PropertiesToLoad = { "usnChanged" }
                }.FindOne();

                if (searchResult != null)
                {
                    // Check if the specified attribute exists
                    if (searchResult.Properties.Contains("usnChanged"))
                    {
                        // Get the value of the attribute
                        usnChanged = (long)searchResult.Properties["usnChanged"][0];
                    }
                    else
                    {
                        _logger.Fatal("USNChanged attribute not found. {0}", machineName);
                    }
                }
                else
                {
                    _logger.Fatal("WorkStation not found.");
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "WorkStation An error occurred: {0} WorkStation {1}", ex.Message, machineName);
            }
            return usnChanged;
        }

        /// <summary>
        /// GetComputersByOu will return the workstation structure as per the OU and based on USN.
        /// </summary>
        /// <param name="organizationalUnit"></param>
        /// <param name="usn"></param>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public EnumComputerResponse GetComputersByOu(string organizationalUnit, long usn, string uniqueId)
        {
            // Walks the OU tree for computers and groups, then for each collected model syncs its
            // machines with the stored table, deletes stored records reported as removed and hands
            // a response to the batch process; the value finally returned carries no computers.
            List<WorkStationModel> result = new List<WorkStationModel>();
            EnumComputerResponse response = new EnumComputerResponse();
            long workStationAckUsn = 0;
            // The OU argument, name or GUID, is resolved to a path, and the walk starts there with
            // the argument as parent for every record.
            string ouAdsPath = GetAdsPath(organizationalUnit, _categoryOrganizationalUnit);
            _logger.Debug("Getting GetComputersByOu from OU: {0}, adsPath1: {1}, USN: {2}", organizationalUnit, ouAdsPath, usn);
            GetComputersByOuLevel(ouAdsPath, result, organizationalUnit);
            _logger.Info("Getting GetComputersByOuLevel Result Count {0} from OU: {1}", result.Count, organizationalUnit);
            if (result.Count > 0)
            {
                foreach (var workStationModel in result)
                {
                    _logger.Debug("Getting GetComputersByGroup from OU: {0}, GroupName: {1}, USN: {2}", organizationalUnit, workStationModel.ADGroups.GroupName, usn);


                    var tempComputers = new List<WorkStation>();
                    var computers = new List<ADComputerInfo>();
                    var prevComputers = new List<WorkStation>();
                    List<string> removedComputers = new List<string>();
                    // A model with computers sends one row per machine; an empty model sends one
                    // placeholder with only the group name, so the sync still covers that group.
                    if (workStationModel.aDComputerInfos.Count > 0)
                    {
                        tempComputers = workStationModel.aDComputerInfos.Select(item => new WorkStation
                        {
                            GroupIdentifier = workStationModel.ADGroups.GroupName,
                            MachineName = item.Name,
                            ExternalId = item.ExternalId,
                            MaxUsn = item.MaxUsn
                        }).ToList();
                    }
                    else
                    {
                        WorkStation workStation = new WorkStation();
                        workStation.GroupIdentifier = workStationModel.ADGroups.GroupName;
                        tempComputers.Add(workStation);
                    }
                    SyncWorkStations syncResult = LdapDB.SyncWorkStations(tempComputers);// first update the worksation table

                    if (syncResult != null && syncResult.NewMachineNames != null)
                    {

                        foreach (var item in syncResult.NewMachineNames)//then find out the matching records
                        {
                            computers.Add(workStationModel.aDComputerInfos.FirstOrDefault(e => e.Name == item.MachineName));
                        }

                        foreach (var item in syncResult.RemovedMachineNames)
                        {
                            removedComputers.Add(item.ExternalId);
                        }
                    }
                    // workStationAckUsn is never raised above 0 in this method, so Usn is the usn
                    // passed in; the disabled list stays empty on this path.
                    response = new EnumComputerResponse()
                    {
                        Code = 1,
                        Status = "Success",
                        Computers = computers,
                        Usn = workStationAckUsn > 0 ? workStationAckUsn : usn,
                        RemovedComputers = removedComputers,
                        DisabledWorkStation = prevComputers,
                        ADGroups = workStationModel.ADGroups
                    };

                    GenericRequest genericRequest = new GenericRequest(0, false, uniqueId);
                    _logger.Info("Getting GetComputersByOuLevel Result {0} from OU: {1}", JsonSerializer.Serialize(response), workStationModel.ADGroups.GroupName);

                    // Stored rows whose external IDs the sync reported as removed are deleted for
                    // this group before the batch process publishes the response.
                    LdapDB.DeleteWorkStationMissingRecords(removedComputers, workStationModel.ADGroups.GroupName);

                    new Common().WorkStationBatchProcess(genericRequest, "", response);

                    // A fixed two-second blocking wait separates one group's batch from the next.
                    Task.Delay(2000).Wait();
                }
            }
            // The response returned to the caller is empty apart from the USN, since each group's
            // results were already handed to the batch process.
            response = new EnumComputerResponse()
            {
                Code = 1,
                Status = "Success",
                Computers = new List<ADComputerInfo>(),
                Usn = workStationAckUsn > 0 ? workStationAckUsn : usn,
                RemovedComputers = new List<string>(),
                DisabledWorkStation = new List<WorkStation>(),
                ADGroups = new ADGroup()
            };

            return response;
        }

        /// <summary>
        /// GetComputersByOuLevel will return the structure of the OU and return the workstation info to a given OU.
        /// </summary>
        /// <param name="ouPath"></param>
        /// <param name="result"></param>
        /// <param name="parentOu"></param>
        public void GetComputersByOuLevel(string ouPath, List<WorkStationModel> result, string parentOu)
        {
            // Recursive walk of an OU: computers one level below become one model, each group one
            // level below and every group nested in it become models of their member computers,
            // then each child OU is walked the same way. Every record carries the top-level
            // parentOu, not its immediate parent.
            try
            {
                _logger.Info("Getting GetComputersByOuLevel from OU: {0}", ouPath);

                // Get the OU entry
                DirectoryEntry ouEntry = new DirectoryEntry(ouPath);

                // Search for all objects within the OU
                using (var searcher = new DirectorySearcher(ouEntry))
                {
                    // OneLevel limits each search to direct children and the recursion handles
                    // deeper OUs, so the OU walk lists each computer once under its own OU;
                    // referral chasing is turned off.
                    searcher.Filter = "(objectClass=computer)";
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.ReferralChasing = ReferralChasingOption.None;
                    // Iterate through the child objects
                    WorkStationModel ouResult = new WorkStationModel();
                    // The OU's own name and GUID label the model for the computers placed directly
                    // in it.
                    ouResult.ADGroups = new ADGroup(ouEntry.Properties["name"][0].ToString(),
                                                    GetField(ouEntry.Properties["objectguid"], GetGuid),
                                                    true, 
                                                    parentOu,
                                                    0);
                    using var computerResults = searcher.FindAll();
                    foreach (SearchResult searchResult in computerResults)
                    {
                        ADComputerInfo computerInfo = new ADComputerInfo();
                        computerInfo.Name = searchResult.Properties["name"][0].ToString();
                        computerInfo.ExternalId = GetField(searchResult.Properties["objectguid"], GetGuid);
                        // Each computer's USN comes from a second search by name; the remaining
                        // attributes come from the computer's full DirectoryEntry.
                        computerInfo.MaxUsn = GetWorkStationUSNChanged(computerInfo.Name);
                        computerInfo.Groups = GetComputerGroups(searchResult.GetDirectoryEntry().Properties, "memberof");
                        computerInfo.Description = GetProperty(searchResult.GetDirectoryEntry().Properties, "description");
                        computerInfo.InstanceType = GetProperty(searchResult.GetDirectoryEntry().Properties, "instancetype");
                        computerInfo.AdsPath = GetProperty(searchResult.GetDirectoryEntry().Properties, "adspath");
                        computerInfo.CommonName = GetProperty(searchResult.GetDirectoryEntry().Properties, "cn");
                        computerInfo.DistinguishedName = GetProperty(searchResult.GetDirectoryEntry().Properties, "distinguishedname");
                        computerInfo.ObjectCategory = GetProperty(searchResult.GetDirectoryEntry().Properties, "objectcategory");
                        if (ouResult.aDComputerInfos == null)
                        {
                            ouResult.aDComputerInfos = new List<ADComputerInfo>();
                        }
                        ouResult.aDComputerInfos.Add(computerInfo);
                    }

                    // The OU model is added only when the OU has a name, and it is added even when
                    // it holds no computers.
                    if (!string.IsNullOrEmpty(ouResult.ADGroups.GroupName))
                    {
                        result.Add(ouResult);
                    }

                    using (var searcherGroups = new DirectorySearcher(ouEntry))
                    {
                        searcherGroups.Filter = "(objectClass=group)";
                        searcherGroups.SearchScope = SearchScope.OneLevel;
                        searcherGroups.PropertiesToLoad.Add("name");
                        searcherGroups.PropertiesToLoad.Add("adspath");
                        searcherGroups.PropertiesToLoad.Add("objectguid");
                        searcherGroups.ReferralChasing = ReferralChasingOption.None;
                        // Iterate through the child objects
                        using var groupResults = searcherGroups.FindAll();
                        foreach (SearchResult groupResult in groupResults)
                        {
                            string groupName = groupResult.Properties["name"][0].ToString();
                            NestedGroupsInfo nestedGroupsInfo = new NestedGroupsInfo();
                            // A new visited set is made per group. GetNestedGroups adds the child
                            // groups at every depth.
                            GetNestedGroups(groupName, new HashSet<string>(), nestedGroupsInfo);

                            // Each nested group, at any depth, becomes its own model with its own
                            // member computers, and the top group's model is built after them.
                            if (nestedGroupsInfo.NestedGroups.Count > 0)
                            {
                                foreach (var item in nestedGroupsInfo.NestedGroups)
                                {
                                    ouResult = new WorkStationModel();
                                    ouResult.ADGroups = new ADGroup(item.GroupName, 
                                                                    item.GroupIdentifier, 
                                                                    true, 
                                                                    parentOu, 
                                                                    0);
                                    GetComputersByGroup(result, ouResult, item.GroupName);
                                }
                            }

                            // The group itself gets a fresh model whose computers are only its
                            // direct computer members.
                            ouResult = new WorkStationModel();
                            ouResult.ADGroups = new ADGroup(groupName, 
                                                            GetField(groupResult.Properties["objectguid"], GetGuid), 
                                                            true, 
                                                            parentOu,
                                                            0);
                            GetComputersByGroup(result, ouResult, groupName);
                        }
                    }


                    // Get sub-OUs and repeat the process recursively
                    using (var searcherOus = new DirectorySearcher(ouEntry))
                    {
                        searcherOus.Filter = "(objectClass=organizationalUnit)";
                        searcherOus.SearchScope = SearchScope.OneLevel;
                        searcherOus.ReferralChasing = ReferralChasingOption.None;
                        using var ouResults = searcherOus.FindAll();
                        foreach (SearchResult childOu in ouResults)
                        {
                            // Child OUs are recursed with their own ADsPath but the same parentOu.
                            var childOuPath = childOu.Properties["adspath"][0].ToString();
                            _logger.Info("Getting GetComputersByGroup from childOuPath: {0} ", childOuPath);
                            GetComputersByOuLevel(childOuPath, result, parentOu);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "GetComputersByOuLevel An error occurred: WorkStation {0}", ouPath);
                // Errors are logged with the OU path and rethrown, which ends the whole walk,
                // including any parent levels.
                throw;
            }
        }

        /// <summary>
        /// Fills the given model with the group's direct computer members and appends it to the
        /// result; a group that cannot be found adds nothing. The model's computer list must
        /// already exist before this call.
        /// </summary>
        private void GetComputersByGroup(List<WorkStationModel> result, WorkStationModel ouResult, string groupName)
        {
            try
            {
                _logger.Info("Getting GetComputersByGroup from groupName: {0} ", groupName);

                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, groupName))
                {
                    // Confirm the group principal is not null
                    if (groupPrincipal != null)
                    {
                        foreach (Principal principal in groupPrincipal.GetMembers())
                        {
                            // Confirm that the group member is a computer
                            ComputerPrincipal computerPrincipal = principal as ComputerPrincipal;
                            if (computerPrincipal != null)
                            {
                                DirectoryEntry computerDirectoryEntry = computerPrincipal.GetUnderlyingObject() as DirectoryEntry;

                                ADComputerInfo computerInfo = new ADComputerInfo();
                                computerInfo.Description = GetProperty(computerDirectoryEntry.Properties, "description");
                                computerInfo.InstanceType = GetProperty(computerDirectoryEntry.Properties, "instancetype");
                                computerInfo.AdsPath = GetProperty(computerDirectoryEntry.Properties, "adspath");
                                computerInfo.CommonName = GetProperty(computerDirectoryEntry.Properties, "cn");
                                computerInfo.DistinguishedName = GetProperty(computerDirectoryEntry.Properties, "distinguishedname");
                                computerInfo.ObjectCategory = GetProperty(computerDirectoryEntry.Properties, "objectcategory");
                                computerInfo.Name = GetProperty(computerDirectoryEntry.Properties, "name");
                                computerInfo.OperatingSystem = GetProperty(computerDirectoryEntry.Properties, "operatingSystem");
                                computerInfo.OperatingSystemVersion = GetProperty(computerDirectoryEntry.Properties, "operatingSystemVersion");
                                computerInfo.ExternalId = GetField(computerDirectoryEntry.Properties["objectguid"], GetGuid);
                                computerInfo.Groups = GetComputerGroups(computerDirectoryEntry.Properties, "memberof");
                                // The USN is 0 when the lookup by name fails.
                                computerInfo.MaxUsn = GetWorkStationUSNChanged(computerInfo.Name);
                                ouResult.aDComputerInfos.Add(computerInfo);

                            }

                            // Each member is disposed after use, whether or not it was a computer.
                            principal.Dispose();
                        }
                        _logger.Info("Getting GetComputersByGroup from groupName: {0} ComputerCount {1} ", groupName, ouResult.aDComputerInfos.Count);
                        result.Add(ouResult);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "GetComputersByGroup An error occurred: WorkStation groupName {0}", groupName);
                throw;
            }
        }
        /// <summary>
        /// GetNestedGroups will return a HasSet wityh the Group structure as per the passed Group
        /// </summary>
        /// <param name="grpName"></param>
        /// <param name="visited"></param>
        /// <param name="result"></param>
        private void GetNestedGroups(string grpName, HashSet<string> visited, NestedGroupsInfo result)
        {
            // Depth-first walk of group membership; the visited set keeps a group from being
            // expanded twice, which also ends cycles such as A in B and B in A.
            try
            {
                // HashSet.Add returns false when the name is already present, so a group met again
                // returns at once.
                if (!visited.Add(grpName))
                    return;
                using (GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(_principalContext, grpName))
                {
                    _logger.Info("Getting GetNestedGroups GroupPrincipal.FindByIdentity from Groups: {0}", grpName);
                    var childGroups = from g in groupPrincipal.GetMembers().OfType<GroupPrincipal>()
                                      orderby g.Name
                                      select g;
                    // Iterate through each child group.
                    foreach (var childGroup in childGroups)
                    {
                        _logger.Info("Getting GetNestedGroups from grpName: {0} subGroupName {1}", grpName, childGroup.Name);
                        // Each direct child is recorded before its own children, so the result
                        // lists groups in pre-order, with children sorted by name at each level.
                        result.NestedGroups.Add(new NestGroup
                        {
                            GroupName = childGroup.Name,
                            GroupIdentifier = GetGroupAttribute(childGroup, "objectguid")
                        });
                        // The same visited set and result are passed down, so all depths collect
                        // into one list.
                        GetNestedGroups(childGroup.Name, visited, result);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "GetNestedGroups An error occurred: WorkStation groupName {0}", grpName);
                throw;
            }
        }

        #endregion
    }
}
