// Stand-in for WMI (System.Management), whose Mono version throws NotImplementedException. It
// answers the WQL queries this repository makes on Win32_Process (all processes, or those whose
// Name, ProcessId or another property equals a value) from /proc: Handle, ProcessId, Name (the
// file name of the executable image), CommandLine, ExecutablePath and the GetOwner method, which
// gives the user and, as Windows does for a local account, the computer name as domain. The
// classes WindowsSystemInfo reads come from /proc too: Win32_Processor (one instance per physical
// processor in /proc/cpuinfo) and Win32_ComputerSystem (TotalPhysicalMemory from /proc/meminfo).
// Other classes throw NotImplementedException as Mono's does.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*select\s+(?<select>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<key>\w+)\s*=\s*(""(?<value>(\\.|[^""\\])*)""|'(?<value>(\\.|[^'\\])*)'|(?<value>\S+)))?\s*$",
            RegexOptions.IgnoreCase);

        public ManagementObjectSearcher()
        {
        }

        public ManagementObjectSearcher(string queryString)
        {
            Query = new ObjectQuery(queryString);
        }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(Query.QueryString);
            var className = match.Groups["class"].Value;
            if (!match.Success || !Classes.ContainsKey(className))
                throw new NotImplementedException("WQL query not answered by the stand-in: " + Query.QueryString);

            var selected = match.Groups["select"].Value.Split(',').Select(p => p.Trim()).ToList();
            var key = match.Groups["key"].Success ? match.Groups["key"].Value : null;
            var value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            var found = new List<ManagementObject>();
            foreach (var instance in Classes[className]())
            {
                int pid = instance.Key;
                var process = instance.Value;
                object actual;
                if (key != null && !(process.TryGetValue(key, out actual) && string.Equals(Convert.ToString(actual), value, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (!selected.Contains("*"))
                    process = process.Where(p => p.Key == "Handle" || selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                found.Add(new ManagementObject(pid, process));
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>The instances of each class answered, by process id (0 for other classes).</summary>
        internal static readonly Dictionary<string, Func<IEnumerable<KeyValuePair<int, Dictionary<string, object>>>>> Classes =
            new Dictionary<string, Func<IEnumerable<KeyValuePair<int, Dictionary<string, object>>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_Process", Win32Process.All },
                { "Win32_Processor", Win32Processor.All },
                { "Win32_ComputerSystem", () => new[] { new KeyValuePair<int, Dictionary<string, object>>(0, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    { { "TotalPhysicalMemory", ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+) kB").Groups[1].Value) * 1024 } }) } }
            };
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly int pid;

        internal ManagementObject(int pid, Dictionary<string, object> values)
        {
            this.pid = pid;
            Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;

        /// <summary>GetOwner fills args with user and domain and returns 0, or 8 (unknown failure).</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
                throw new NotImplementedException("WMI method not answered by the stand-in: " + methodName);
            var user = Win32Process.Owner(pid);
            if (user == null)
                return 8u;
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0u;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string path;

        /// <summary>The class's properties are those of its instances, with no values.</summary>
        public ManagementClass(string path) : base(0, ManagementObjectSearcher.Classes[path]().Take(1).SelectMany(i => i.Value.Keys).ToDictionary(k => k, k => (object)null))
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectSearcher("SELECT * FROM " + path).Get();
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        /// <summary>
        /// A name the instance lacks throws KeyNotFoundException here and in ManagementObject's
        /// indexer. System.Management throws ManagementException (not found) instead.
        /// </summary>
        public PropertyData this[string propertyName] => new PropertyData(propertyName, values[propertyName]);

        public IEnumerator GetEnumerator() => values.Select(v => new PropertyData(v.Key, v.Value)).GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    /// <summary>A Win32_Process instance read from /proc/&lt;pid&gt;.</summary>
    internal static class Win32Process
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        internal static IEnumerable<KeyValuePair<int, Dictionary<string, object>>> All()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                var process = Read(pid);
                if (process != null)
                    yield return new KeyValuePair<int, Dictionary<string, object>>(pid, process);
            }
        }

        internal static Dictionary<string, object> Read(int pid)
        {
            try
            {
                var dir = "/proc/" + pid;
                var exe = ReadLink(dir + "/exe");
                var args = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Handle", pid.ToString() },
                    { "ProcessId", (uint)pid },
                    { "Name", exe != null ? Path.GetFileName(exe) : File.ReadAllText(dir + "/comm").TrimEnd('\n') },
                    { "CommandLine", args.Length == 0 ? null : string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) },
                    { "ExecutablePath", exe }
                };
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>The user name of the process's effective user id, or null.</summary>
        internal static string Owner(int pid)
        {
            try
            {
                var uid = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:")).Split('\t')[2];
                return File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid)?[0];
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }
    }

    /// <summary>Win32_Processor instances, one per physical processor listed in /proc/cpuinfo.</summary>
    internal static class Win32Processor
    {
        internal static IEnumerable<KeyValuePair<int, Dictionary<string, object>>> All()
        {
            var processors = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n').Where(l => l.Contains(":")).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()))
                .GroupBy(p => Field(p, "physical id") ?? "0");
            foreach (var socket in processors)
            {
                var cpu = socket.First();
                yield return new KeyValuePair<int, Dictionary<string, object>>(0, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "DeviceID", "CPU" + socket.Key },
                    { "Name", Field(cpu, "model name") },
                    { "Manufacturer", Field(cpu, "vendor_id") },
                    { "NumberOfCores", Field(cpu, "cpu cores") == null ? (uint)socket.Count() : uint.Parse(Field(cpu, "cpu cores")) },
                    { "NumberOfLogicalProcessors", (uint)socket.Count() },
                    { "CurrentClockSpeed", Field(cpu, "cpu MHz") == null ? null : (object)(uint)Math.Round(double.Parse(Field(cpu, "cpu MHz"), Globalization.CultureInfo.InvariantCulture)) }
                });
            }
        }

        private static string Field(Dictionary<string, string> processor, string name)
        {
            string value;
            return processor.TryGetValue(name, out value) ? value : null;
        }
    }
}
