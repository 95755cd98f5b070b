using System.DirectoryServices.AccountManagement;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// Checks a user's password against the domain.
    /// </summary>
    public class LogonHelper
    {
        /// <summary>
        /// True when the domain accepts the password for the user.
        /// </summary>
        public bool LogonUser(string userName, string password, string domain)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
            {
                return context.ValidateCredentials(userName, password);
            }
        }
    }
}
