using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using NLog;

namespace MibeRen.AD.Agent.Config
{
    /// <summary>
    /// Domain and local account helpers used during setup. Domain calls bind to the domain of the
    /// machine running the tool.
    /// </summary>
    internal static class ADHelper
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region AD Integration

        /// <summary>
        /// Adds a domain user, looked up by user principal name, to a domain group. Errors are
        /// caught and written to the console, so this returns normally either way.
        /// </summary>
        public static void AddUserToGroup(string userId, string groupName)
        {
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
                {
                    GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(context, groupName);
                    groupPrincipal.Members.Add(context, IdentityType.UserPrincipalName, userId);
                    groupPrincipal.Save();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Method to add the AD user to the local system as administrator
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public static bool AddUserToLocalAdmin(string userId, string groupName)
        {
            DirectoryEntry directoryEntry = null;
            try
            {
                directoryEntry = new DirectoryEntry(String.Format(CultureInfo.CurrentUICulture, "WinNT://{0}/{1},group", Environment.MachineName, groupName));
                // Returns false when the path does not resolve to a group object, so nothing is
                // added to another kind of object.
                if (directoryEntry == null || string.IsNullOrEmpty(directoryEntry.SchemaClassName)
                    || string.Compare(directoryEntry.SchemaClassName, "group", true, CultureInfo.CurrentUICulture) != 0)
                {
                    return false;
                }
                // The member is bound by the name passed in, in the DOMAIN/user form that the
                // machine provider resolves.
                string serviceAccountName = string.Format(CultureInfo.CurrentUICulture, "WinNT://{0},user", userId);
                directoryEntry.Invoke("Add", new Object[] { serviceAccountName });
                directoryEntry.CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                // Runs on every path, including the early return and exceptions.
                directoryEntry?.Dispose();
            }
        }

        /// <summary>
        /// Method to create a domain user and add it to the administrator groups
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="userPrincipalName"></param>
        /// <returns></returns>
        public static bool CreateUser(string userName, string password, out string userPrincipalName)
        {
            string upn = UserPrincipal.Current.UserPrincipalName;
            int index = upn.IndexOf("@");
            string domain = upn.Substring(index + 1);
            userPrincipalName = string.Empty;
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
            {
                using (UserPrincipal userPrincipal = new UserPrincipal(context))
                {
                    userPrincipal.SamAccountName = userName;
                    userPrincipal.EmailAddress = userName + "@" + domain;
                    userPrincipal.UserPrincipalName = userName + "@" + domain;
                    userPrincipalName = userPrincipal.UserPrincipalName;
                    userPrincipal.SetPassword(password);
                    userPrincipal.Enabled = true;
                    // Service account, so the password never expires and the service keeps logging
                    // on.
                    userPrincipal.PasswordNeverExpires = true;
                    userPrincipal.Save();

                    logger.Debug("Created user");
                    // Domain group membership is added before the local group, and its outcome
                    // does not affect the return value.
                    ADHelper.AddUserToGroup(userPrincipal.UserPrincipalName, "Domain Admins");
                    logger.Debug("Added to domain admins group");
                }
            }

            // Only the local Administrators result decides what this method returns.
            bool result = ADHelper.AddUserToLocalAdmin(Environment.UserDomainName + "/" + userName, "Administrators");
            logger.Debug("Added to local admins group");
            if (result)
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
                {
                    // Logon rights are granted only when the new user resolves in the domain.
                    if (UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName) != null)
                    {
                        logger.Debug("User found");
                        //Set logon as a service policy
                        PolicyHelper.SetRight(userPrincipalName, "SeServiceLogonRight");
                        // Grants service logon and denies interactive logon, so the account can
                        // run the agent but cannot sign in at the console.
                        PolicyHelper.SetRight(userPrincipalName, "SeDenyInteractiveLogonRight");
                        logger.Debug("Configured service logon access");

                        return result;
                    }
                }
            }
            // Still true when the domain lookup finds no user and no logon rights were set.
            return result;
        }




        #endregion
    }
}
