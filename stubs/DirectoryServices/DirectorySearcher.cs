// Stand-in for Active Directory: DirectorySearcher and its results, an LDAP filter evaluated over
// the stand-in directory below SearchRoot, tombstones only when asked for.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public enum ReferralChasingOption { None = 0, All = 0x60 }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }

        public DirectorySearcher(string filter) { Filter = filter; }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";
        /// <summary>
        /// PageSize is stored but never read in this stub, so every match comes back in one list,
        /// while the library pages results when it is above zero.
        /// </summary>
        public int PageSize { get; set; }
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        /// <summary>
        /// ReferralChasing is ignored here and defaults to None, while the library's
        /// DirectorySearcher defaults to External.
        /// </summary>
        public ReferralChasingOption ReferralChasing { get; set; }
        public bool Tombstone { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResultCollection FindAll()
        {
            Entry root = (SearchRoot ?? new DirectoryEntry()).Entry;
            var match = Directory.ParseFilter(Filter);
            var found = Directory.Entries.Where(e => InScope(root.Dn, e.Dn) && (Tombstone || !e.IsDeleted) && match(e))
                                 .Select(e => new SearchResult(e, PropertiesToLoad.Cast<string>().ToList()))
                                 .ToList();
            return new SearchResultCollection(found);
        }

        public SearchResult FindOne() => FindAll().Cast<SearchResult>().FirstOrDefault();

        private bool InScope(string baseDn, string dn)
        {
            bool self = string.Equals(dn, baseDn, StringComparison.OrdinalIgnoreCase);
            switch (SearchScope)
            {
                case SearchScope.Base: return self;
                case SearchScope.OneLevel: return string.Equals(Directory.Parent(dn), baseDn, StringComparison.OrdinalIgnoreCase);
                default: return self || dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);
            }
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results) { _results = results; }

        public int Count => _results.Count;

        public IEnumerator GetEnumerator() => _results.GetEnumerator();

        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(Entry entry, List<string> propertiesToLoad)
        {
            _path = "LDAP://" + entry.Dn;
            var names = propertiesToLoad.Count > 0 ? propertiesToLoad : Directory.Names(entry).ToList();
            Properties = new ResultPropertyCollection();
            foreach (string name in names.Where(n => !n.Equals("adspath", StringComparison.OrdinalIgnoreCase)))
            {
                var values = Directory.Read(entry, name);
                if (values.Count > 0)
                {
                    Properties.Add(name, values);
                }
            }
            Properties.Add("adspath", new List<object> { _path });
        }

        private readonly string _path;

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(_path);
    }

    /// <summary>Keys are lower case; a missing property reads as an empty collection.</summary>
    public class ResultPropertyCollection : IEnumerable
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> _values = new Dictionary<string, ResultPropertyValueCollection>();

        internal void Add(string name, List<object> values) => _values[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        public ResultPropertyValueCollection this[string name] =>
            _values.TryGetValue(name.ToLowerInvariant(), out var values) ? values : new ResultPropertyValueCollection(new List<object>());

        public bool Contains(string propertyName) => _values.ContainsKey(propertyName.ToLowerInvariant());

        public IEnumerator GetEnumerator() => _values.Select(v => new DictionaryEntry(v.Key, v.Value)).GetEnumerator();
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal ResultPropertyValueCollection(List<object> values) { _values = values; }

        public int Count => _values.Count;

        public object this[int index] => _values[index];

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }
}
