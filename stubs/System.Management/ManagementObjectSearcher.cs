// Stand-in for WMI's System.Management, whose searcher Mono does not implement (it throws
// NotImplementedException). It is copied beside the programs so that Mono loads it in place of its
// own; on Windows the framework's assembly is used. It answers the one query the container
// library sends, SELECT ... FROM Win32_Process WHERE ExecutablePath LIKE '<folder>%', from the
// running processes, with the two properties the library reads: ProcessId and ExecutablePath.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex ProcessesUnderFolder = new Regex(
            @"^SELECT\s+.+\s+FROM\s+Win32_Process\s+WHERE\s+ExecutablePath\s+LIKE\s+'(?<prefix>(?:[^'\\]|\\.)*)%'$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = ProcessesUnderFolder.Match(_queryString);
            if (!match.Success)
            {
                throw new NotSupportedException("Only queries for the processes started from a folder are answered here: " + _queryString);
            }

            // WQL escapes backslashes and quotes with a backslash, and LIKE's wildcards as [_], [%]
            // and [[]; LIKE ignores case.
            var prefix = Regex.Replace(match.Groups["prefix"].Value, @"\\(.)|\[(.)\]", "$1$2");
            var processes = new List<ManagementObject>();
            foreach (var process in Process.GetProcesses())
            {
                var path = ExecutablePath(process);
                if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    processes.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "ProcessId", (uint)process.Id },
                        { "ExecutablePath", path }
                    }));
                }
            }

            return new ManagementObjectCollection(processes);
        }

        private static string ExecutablePath(Process process)
        {
            try
            {
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                // Processes of other users, or ones that have just exited, have no readable path.
                return null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly IList<ManagementObject> _objects;

        internal ManagementObjectCollection(IList<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }
    }
}
