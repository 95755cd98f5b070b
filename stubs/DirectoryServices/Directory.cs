// Stand-in for Active Directory: the directory itself. It holds the entries of the LDIF file that
// the environment variable AD_STANDIN_LDIF names, loaded on first use and again whenever the
// variable names another file; changes live in memory for the process.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices
{
    internal sealed class Entry
    {
        public string Dn;
        public readonly Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public bool Is(string objectClass) => Values("objectClass").Any(v => string.Equals((string)v, objectClass, StringComparison.OrdinalIgnoreCase));
        public bool IsDeleted => Values("isDeleted").Any(v => string.Equals((string)v, "TRUE", StringComparison.OrdinalIgnoreCase));
        public long Long(string name) => Values(name).Select(Convert.ToInt64).FirstOrDefault();
        public string Text(string name) => Values(name).FirstOrDefault() as string;
        public List<object> Values(string name) => Attributes.TryGetValue(name, out var values) ? values : new List<object>();
    }

    internal static class Directory
    {
        private static readonly object Gate = new object();
        private static string _loadedFile;
        private static List<Entry> _entries = new List<Entry>();

        private static readonly HashSet<string> IntAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "userAccountControl", "instanceType" };
        private static readonly HashSet<string> LongAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "uSNChanged", "uSNCreated", "pwdLastSet", "lockoutTime", "maxPwdAge" };

        // A filter's objectCategory=<class> means the class's default category, as Active Directory reads it.
        private static readonly Dictionary<string, string> DefaultCategory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", "Person" }, { "organizationalUnit", "Organizational-Unit" }, { "msDS-DeviceContainer", "ms-DS-Device-Container" }
        };

        public static List<Entry> Entries
        {
            get
            {
                lock (Gate)
                {
                    string file = Environment.GetEnvironmentVariable("AD_STANDIN_LDIF");
                    if (string.IsNullOrEmpty(file))
                    {
                        throw new InvalidOperationException("AD_STANDIN_LDIF names no directory file");
                    }
                    if (file != _loadedFile)
                    {
                        _entries = Load(file);
                        _loadedFile = file;
                    }
                    return _entries;
                }
            }
        }

        public static Entry Root => Entries[0];

        public static Entry Find(string dn) => Entries.FirstOrDefault(e => string.Equals(e.Dn, dn, StringComparison.OrdinalIgnoreCase));

        /// <summary>Binds an ADsPath: "", LDAP://server, LDAP://dn or LDAP://server/dn.</summary>
        public static string DnOfPath(string path)
        {
            string rest = path ?? string.Empty;
            int scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                rest = rest.Substring(scheme + 3);
            }
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                rest = rest.Substring(slash + 1);
            }
            return rest.Contains("=") ? rest : Root.Dn;
        }

        public static string Parent(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\') { i++; }
                else if (dn[i] == ',') { return dn.Substring(i + 1); }
            }
            return string.Empty;
        }

        /// <summary>The values as a read sees them, with the attributes that Active Directory works out.</summary>
        public static List<object> Read(Entry entry, string name)
        {
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase))
            {
                return new List<object> { entry.Dn };
            }
            if (name.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
            {
                return Entries.Where(g => !g.IsDeleted && g.Values("member").Any(m => string.Equals((string)m, entry.Dn, StringComparison.OrdinalIgnoreCase)))
                              .Select(g => (object)g.Dn).ToList();
            }
            return entry.Values(name);
        }

        public static IEnumerable<string> Names(Entry entry)
        {
            var names = entry.Attributes.Where(a => a.Value.Count > 0 && !a.Key.Equals("userPassword", StringComparison.OrdinalIgnoreCase)).Select(a => a.Key).ToList();
            names.Add("distinguishedName");
            if (Read(entry, "memberOf").Count > 0)
            {
                names.Add("memberOf");
            }
            return names;
        }

        /// <summary>Writes attribute values and gives the entry the next uSNChanged.</summary>
        public static void Commit(Entry entry, IDictionary<string, List<object>> changes)
        {
            lock (Gate)
            {
                foreach (var change in changes)
                {
                    entry.Attributes[change.Key] = change.Value.Select(v => Typed(change.Key, v)).ToList();
                }
                entry.Attributes["uSNChanged"] = new List<object> { HighestUsn + 1 };
            }
        }

        public static long HighestUsn => Entries.Max(e => e.Long("uSNChanged"));

        public static object Typed(string name, object value)
        {
            if (value is string text)
            {
                if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase)) { return Guid.Parse(text).ToByteArray(); }
                if (name.Equals("objectSid", StringComparison.OrdinalIgnoreCase))
                {
                    var sid = new SecurityIdentifier(text);
                    var bytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(bytes, 0);
                    return bytes;
                }
            }
            // Only the attributes listed above become numbers, whereas Active Directory types
            // every attribute by its schema. A range filter on any other integer attribute here
            // therefore compares text, so "9" sorts after "10".
            if (IntAttributes.Contains(name)) { return Convert.ToInt32(value); }
            if (LongAttributes.Contains(name)) { return Convert.ToInt64(value); }
            return value;
        }

        private static List<Entry> Load(string file)
        {
            var entries = new List<Entry>();
            var lines = new List<string>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith(" ") && lines.Count > 0) { lines[lines.Count - 1] += line.Substring(1); }
                else { lines.Add(line); }
            }
            Entry entry = null;
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0) { entry = null; continue; }
                if (line.StartsWith("#")) { continue; }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon);
                string value = line.Substring(colon + 1);
                // In this stub a "::" value is always decoded as UTF-8 text, unlike LDIF, which
                // allows raw binary. Binary attributes must therefore be given in text form, such
                // as a GUID or SID string, which Typed converts.
                value = value.StartsWith(":") ? Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(1).Trim())) : value.TrimStart();
                if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                {
                    entry = new Entry { Dn = value };
                    entries.Add(entry);
                }
                else if (entry != null)
                {
                    if (!entry.Attributes.TryGetValue(name, out var values))
                    {
                        entry.Attributes[name] = values = new List<object>();
                    }
                    values.Add(Typed(name, value));
                }
            }
            return entries;
        }

        /// <summary>Parses an LDAP filter into a test of an entry.</summary>
        public static Func<Entry, bool> ParseFilter(string filter)
        {
            int index = 0;
            string text = filter.Trim();
            if (!text.StartsWith("(")) { text = "(" + text + ")"; }
            return ParseFilter(text, ref index);
        }

        private static Func<Entry, bool> ParseFilter(string text, ref int index)
        {
            index++; // '('
            char kind = text[index];
            if (kind == '&' || kind == '|' || kind == '!')
            {
                index++;
                var parts = new List<Func<Entry, bool>>();
                while (text[index] == '(') { parts.Add(ParseFilter(text, ref index)); }
                index++; // ')'
                if (kind == '&') { return e => parts.All(p => p(e)); }
                if (kind == '|') { return e => parts.Any(p => p(e)); }
                return e => !parts[0](e);
            }
            int end = text.IndexOf(')', index);
            string item = text.Substring(index, end - index);
            index = end + 1;
            // This stub knows only "=", ">=" and "<=". An approximate match ("~=") or an
            // extensible match such as a bitwise rule becomes an attribute name with "~" or ":" in
            // it, which no entry has, so the test is false where Active Directory would evaluate
            // it.
            int eq = item.IndexOf('=');
            char op = eq > 0 && (item[eq - 1] == '>' || item[eq - 1] == '<') ? item[eq - 1] : '=';
            string attribute = item.Substring(0, op == '=' ? eq : eq - 1);
            string raw = item.Substring(eq + 1);
            if (raw == "*")
            {
                return e => Read(e, attribute).Count > 0;
            }
            if (raw.Contains("*"))
            {
                string[] pieces = raw.Split('*').Select(p => Encoding.UTF8.GetString(Unescape(p))).ToArray();
                return e => Read(e, attribute).OfType<string>().Any(v => MatchesSubstrings(v, pieces));
            }
            byte[] bytes = Unescape(raw);
            string assertion = Encoding.UTF8.GetString(bytes);
            if (attribute.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !assertion.Contains("="))
            {
                string category = DefaultCategory.TryGetValue(assertion, out var mapped) ? mapped : assertion;
                assertion = "CN=" + category + ",";
                return e => Read(e, attribute).OfType<string>().Any(v => v.StartsWith(assertion, StringComparison.OrdinalIgnoreCase));
            }
            return e => Read(e, attribute).Any(v => Compare(v, bytes, assertion, op));
        }

        private static bool Compare(object value, byte[] bytes, string assertion, char op)
        {
            int order;
            if (value is byte[] binary)
            {
                return op == '=' && binary.SequenceEqual(bytes);
            }
            if ((value is int || value is long) && long.TryParse(assertion, out long number))
            {
                order = Convert.ToInt64(value).CompareTo(number);
            }
            else
            {
                order = string.Compare(Convert.ToString(value), assertion, StringComparison.OrdinalIgnoreCase);
            }
            return op == '=' ? order == 0 : op == '>' ? order >= 0 : order <= 0;
        }

        private static bool MatchesSubstrings(string value, string[] pieces)
        {
            if (!value.StartsWith(pieces[0], StringComparison.OrdinalIgnoreCase)) { return false; }
            int at = pieces[0].Length;
            for (int i = 1; i < pieces.Length - 1; i++)
            {
                int found = value.IndexOf(pieces[i], at, StringComparison.OrdinalIgnoreCase);
                if (found < 0) { return false; }
                at = found + pieces[i].Length;
            }
            string last = pieces[pieces.Length - 1];
            return value.Length - at >= last.Length && value.EndsWith(last, StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] Unescape(string raw)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] == '\\' && i + 2 < raw.Length)
                {
                    bytes.Add(Convert.ToByte(raw.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(raw[i].ToString()));
                }
            }
            return bytes.ToArray();
        }
    }
}
