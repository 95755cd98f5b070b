// Stand-in for Active Directory: DirectoryEntry, an entry bound by its ADsPath, with ADSI's
// property cache (writes wait for CommitChanges) and the IADsUser answer of NativeObject.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string _dn;
        private PropertyCollection _properties;

        public DirectoryEntry() : this(string.Empty) { }

        public DirectoryEntry(string path) { _dn = Directory.DnOfPath(path); }

        /// <summary>
        /// The username and password are ignored, so in this stub wrong credentials never fail,
        /// while a real DirectoryEntry throws when it binds.
        /// </summary>
        public DirectoryEntry(string path, string username, string password) : this(path) { }

        internal Entry Entry => Directory.Find(_dn) ?? throw new DirectoryServicesCOMException("There is no such object on the server: " + _dn);

        public PropertyCollection Properties => _properties ?? (_properties = new PropertyCollection(Entry));

        public object NativeObject => new NativeUser(Entry).GetTransparentProxy();

        public void CommitChanges()
        {
            if (_properties != null && _properties.Pending.Count > 0)
            {
                Directory.Commit(_properties.Entry, _properties.Pending);
                _properties = null;
            }
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "SetPassword")
            {
                throw new NotSupportedException(methodName);
            }
            // In this stub SetPassword stores the plain text in userPassword and stamps pwdLastSet
            // without checking any password policy, which real ADSI enforces. Any other method
            // name throws NotSupportedException instead of reaching the object.
            Directory.Commit(Entry, new Dictionary<string, List<object>>
            {
                { "userPassword", new List<object> { args[0] } },
                { "pwdLastSet", new List<object> { DateTime.UtcNow.ToFileTimeUtc() } }
            });
            return null;
        }

        public void Close() { }

        public void Dispose() { }

        /// <summary>Answers the IADsUser call that LdapClient makes through a COM interface.</summary>
        private sealed class NativeUser : RealProxy, IRemotingTypeInfo
        {
            private readonly Entry _entry;

            public NativeUser(Entry entry) : base(typeof(MarshalByRefObject)) { _entry = entry; }

            public string TypeName { get => "IADsUser"; set { } }

            public bool CanCastTo(Type fromType, object o) => true;

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName != "get_PasswordExpirationDate")
                {
                    return new ReturnMessage(new NotSupportedException(call.MethodName), call);
                }
                return new ReturnMessage(PasswordExpirationDate(), null, 0, call.LogicalCallContext, call);
            }

            private DateTime PasswordExpirationDate()
            {
                if ((_entry.Long("userAccountControl") & 0x10000) != 0)
                {
                    return new DateTime(1970, 1, 1);
                }
                long pwdLastSet = _entry.Long("pwdLastSet");
                if (pwdLastSet == 0)
                {
                    return new DateTime(1899, 12, 30);
                }
                return DateTime.FromFileTimeUtc(pwdLastSet).AddTicks(Math.Abs(Directory.Root.Long("maxPwdAge")));
            }
        }
    }

    public class DirectoryServicesCOMException : Exception
    {
        public DirectoryServicesCOMException(string message) : base(message) { }
    }

    /// <summary>The property cache of one entry: reads see the pending writes.</summary>
    public class PropertyCollection : IEnumerable
    {
        internal readonly Entry Entry;
        internal readonly Dictionary<string, List<object>> Pending = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Entry entry) { Entry = entry; }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(this, propertyName);

        public int Count => Directory.Names(Entry).Count();

        public IEnumerator GetEnumerator() => Directory.Names(Entry).Select(name => this[name]).GetEnumerator();

        internal List<object> Read(string name) => Pending.TryGetValue(name, out var values) ? values : Directory.Read(Entry, name);
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly PropertyCollection _owner;

        internal PropertyValueCollection(PropertyCollection owner, string propertyName)
        {
            _owner = owner;
            PropertyName = propertyName;
        }

        public string PropertyName { get; }

        private List<object> Values => _owner.Read(PropertyName);

        public int Count => Values.Count;

        public object this[int index] => Values[index];

        public object Value
        {
            get => Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray();
            set => _owner.Pending[PropertyName] = value == null ? new List<object>() : new List<object> { value };
        }

        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }
}
