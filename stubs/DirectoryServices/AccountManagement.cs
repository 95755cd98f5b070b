// Stand-in for Active Directory: the AccountManagement API over the stand-in directory. The
// password is the stand-in attribute userPassword.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public enum IdentityType { SamAccountName, Name, UserPrincipalName, DistinguishedName, Sid, Guid }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// All three constructors in this stub ignore their arguments, so a context names no server
        /// and holds no credentials, and every lookup reads the one in-memory directory.
        /// </summary>
        public PrincipalContext(ContextType contextType) { }

        public PrincipalContext(ContextType contextType, string name) { }

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password) { }

        /// <summary>True for the right password of an enabled account that is not locked out.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            // This stub compares the stored userPassword text instead of binding to a server as
            // the real ValidateCredentials does.
            var user = UserPrincipal.FindByIdentity(this, userName);
            return user != null && user.Enabled == true && !user.IsAccountLockedOut()
                && user.Entry.Text("userPassword") == password;
        }

        public void Dispose() { }
    }

    public class Principal : IDisposable
    {
        private DirectoryEntry _underlying;
        private string _name;

        internal Entry Entry => _underlying?.Entry;

        internal Principal() { }

        internal static Principal Of(Entry entry)
        {
            Principal principal = entry.Is("computer") ? new ComputerPrincipal() : entry.Is("group") ? new GroupPrincipal() : entry.Is("user") ? new UserPrincipal() : new Principal();
            principal._underlying = new DirectoryEntry("LDAP://" + entry.Dn);
            return principal;
        }

        internal string Get(string name) => _underlying == null ? null : _underlying.Properties[name].Value as string;

        internal long GetLong(string name) => Convert.ToInt64(_underlying.Properties[name].Value ?? 0L);

        internal void Set(string name, object value) => _underlying.Properties[name].Value = value;

        public string Name { get => _underlying == null ? _name : Get("name"); set => _name = value; }
        public string DistinguishedName => Get("distinguishedName");
        public string SamAccountName => Get("sAMAccountName");
        public string UserPrincipalName => Get("userPrincipalName");
        public string DisplayName => Get("displayName");
        public Guid? Guid => _underlying?.Properties["objectGUID"].Value is byte[] bytes ? new Guid(bytes) : (Guid?)null;
        public SecurityIdentifier Sid => _underlying?.Properties["objectSid"].Value is byte[] bytes ? new SecurityIdentifier(bytes, 0) : null;

        public object GetUnderlyingObject() => _underlying;

        public PrincipalSearchResult<Principal> GetGroups() =>
            new PrincipalSearchResult<Principal>(Directory.Read(Entry, "memberOf").Select(dn => Of(Directory.Find((string)dn))));

        public void Save() => _underlying.CommitChanges();

        public void Dispose() { }

        /// <summary>By sAMAccountName, userPrincipalName, distinguishedName, name or GUID; with a type, by that one only.</summary>
        protected static T Find<T>(IdentityType? identityType, string identityValue, string objectClass) where T : Principal
        {
            // With several matches, this stub returns the first entry, while the real
            // FindByIdentity throws MultipleMatchesException.
            bool Is(Entry e, IdentityType type, string attribute) =>
                (identityType == null || identityType == type) && string.Equals(Directory.Read(e, attribute).FirstOrDefault() as string, identityValue, StringComparison.OrdinalIgnoreCase);
            bool isGuid = System.Guid.TryParse(identityValue, out Guid guid);
            var entry = Directory.Entries.FirstOrDefault(e => !e.IsDeleted && e.Is(objectClass) && (objectClass != "user" || !e.Is("computer")) &&
                (Is(e, IdentityType.SamAccountName, "sAMAccountName") || Is(e, IdentityType.UserPrincipalName, "userPrincipalName")
                 || Is(e, IdentityType.DistinguishedName, "distinguishedName") || Is(e, IdentityType.Name, "name")
                 || ((identityType == null || identityType == IdentityType.Guid) && isGuid && e.Values("objectGUID").FirstOrDefault() is byte[] b && new Guid(b) == guid)));
            return entry == null ? null : (T)Of(entry);
        }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal() { }

        public string GivenName => Get("givenName");
        public string Surname => Get("sn");
        public string EmailAddress => Get("mail");
        public string EmployeeId => Get("employeeID");

        public bool? Enabled
        {
            get => !HasFlag(0x2);
            set => SetFlag(0x2, value != true);
        }

        public bool PasswordNeverExpires
        {
            get => HasFlag(0x10000);
            set => SetFlag(0x10000, value);
        }

        private bool HasFlag(long flag) => (GetLong("userAccountControl") & flag) != 0;

        private void SetFlag(long flag, bool on) => Set("userAccountControl", on ? GetLong("userAccountControl") | flag : GetLong("userAccountControl") & ~flag);

        public bool IsAccountLockedOut() => GetLong("lockoutTime") != 0;

        public void UnlockAccount() => Set("lockoutTime", 0L);

        public void SetPassword(string newPassword) => ((DirectoryEntry)GetUnderlyingObject()).Invoke("SetPassword", newPassword);

        public void ExpirePasswordNow() => Set("pwdLastSet", 0L);

        public void RefreshExpiredPassword() => Set("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc());

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<UserPrincipal>(null, identityValue, "user");

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Find<UserPrincipal>(identityType, identityValue, "user");
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal() { }

        /// <summary>
        /// In this stub the new group has no directory entry, so only Name is kept and it serves as
        /// a searcher's query; it cannot be saved as a real new GroupPrincipal can.
        /// </summary>
        public GroupPrincipal(PrincipalContext context) { }

        /// <summary>The direct members.</summary>
        public PrincipalSearchResult<Principal> GetMembers() =>
            new PrincipalSearchResult<Principal>(Entry.Values("member").Select(dn => Directory.Find((string)dn)).Where(e => e != null).Select(Of));

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<GroupPrincipal>(null, identityValue, "group");
    }

    public class ComputerPrincipal : Principal
    {
        internal ComputerPrincipal() { }
    }

    public class PrincipalSearcher
    {
        public Principal QueryFilter { get; set; }

        /// <summary>Groups whose name matches the query's name, where a trailing '*' makes it a prefix.</summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            // This stub searches groups by name only, whatever the type and other properties of
            // QueryFilter, unlike the real searcher, which uses both.
            string name = QueryFilter.Name ?? "*";
            var match = Directory.ParseFilter("(&(objectClass=group)(name=" + name + "))");
            return new PrincipalSearchResult<Principal>(Directory.Entries.Where(e => !e.IsDeleted && match(e)).Select(Principal.Of));
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(IEnumerable<T> items) { _items = items.ToList(); }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
