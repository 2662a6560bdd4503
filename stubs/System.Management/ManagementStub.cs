/*
 * Stand-in for Windows' WMI (System.Management), so that SoldeLix runs under Mono, whose own
 * System.Management throws NotImplementedException. It holds only what Collector calls.
 * The instances are the stand-in host's data, read from a plain text file: the path in the
 * environment variable WMI_DATA, else wmi.txt beside this library. Each instance is a block
 * headed "[namespace:Class]", followed by "Property=Value" lines; blank lines and lines starting
 * with '#' are skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementBaseObject
    {
        internal readonly string Namespace;
        internal readonly string ClassName;
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string ns, string cls) { Namespace = ns; ClassName = cls; }

        /// <summary>
        /// A property that the instance lacks throws, as WMI does.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                string v;
                if (!Properties.TryGetValue(propertyName, out v)) throw new ManagementException("Not found: " + ClassName + "." + propertyName);
                return v;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string ns, string cls) : base(ns, cls) { }
    }

    // Holds no outside resources; Dispose is there for callers' using blocks.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        // SELECT * FROM <class> with an optional WHERE <Property>=<value>.
        private static readonly Regex Wql = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (\w+)\s*=\s*(.+))?$", RegexOptions.IgnoreCase);
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }

        public EnumerationOptions Options { get; } = new EnumerationOptions();

        /// <summary>
        /// Returns the matching instances in file order; a namespace or class that the file does
        /// not hold throws, as on a PC where that source can't be read.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query: " + query);
            string cls = m.Groups[1].Value;
            bool nsFound = false, clsFound = false;
            var result = new ManagementObjectCollection();
            foreach (var o in Load())
            {
                if (!string.Equals(o.Namespace, scope, StringComparison.OrdinalIgnoreCase)) continue;
                nsFound = true;
                if (!string.Equals(o.ClassName, cls, StringComparison.OrdinalIgnoreCase)) continue;
                clsFound = true;
                if (m.Groups[2].Success && !string.Equals((string)o[m.Groups[2].Value], m.Groups[3].Value, StringComparison.OrdinalIgnoreCase)) continue;
                result.Add(o);
            }
            if (!nsFound) throw new ManagementException("Invalid namespace: " + scope);
            if (!clsFound) throw new ManagementException("Invalid class: " + cls);
            return result;
        }

        public void Dispose() { }

        private static List<ManagementObject> Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.txt");
            if (!File.Exists(path)) throw new ManagementException("No WMI data: " + path);
            var list = new List<ManagementObject>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    int colon = line.LastIndexOf(':');
                    list.Add(new ManagementObject(line.Substring(1, colon - 1), line.Substring(colon + 1, line.Length - colon - 2)));
                    continue;
                }
                int eq = line.IndexOf('=');
                list[list.Count - 1].Properties[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return list;
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads DMTF text such as "20240315093000.000000+060" (local time of the source and its
        /// offset from UTC in minutes) and returns it in this machine's local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(22), NumberStyles.None, CultureInfo.InvariantCulture);
            if (dmtfDate[21] == '-') offset = -offset;
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
