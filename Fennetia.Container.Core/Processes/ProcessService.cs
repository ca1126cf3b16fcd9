/*
 * Lists running processes whose executables lie under a directory by querying WMI, and produces a
 * RunningProcess with the id and path of each match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Fennetia.Container.Core.Processes
{
    public class ProcessService : IProcessService
    {
        public IEnumerable<RunningProcess> GetInDirectory(string directory)
        {
            // Backslashes are doubled and single quotes escaped for the WQL string literal. "[" is
            // bracketed before "_" and "%" so that the brackets those replacements add are not
            // escaped again. For example, "C:\app_1" becomes "C:\\app[_]1%".
            var runningProcesses = new List<RunningProcess>();
            // Returns processes whose executable path starts with the directory, using a WMI query
            // on Win32_Process. LIKE's own wildcards in the directory are escaped as [_], [%] and [[].
            using (var managementObjectSearcher =
                new ManagementObjectSearcher(
                    "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ExecutablePath LIKE '" +
                    directory.Replace(@"\", @"\\").Replace("'", @"\'").Replace("[", "[[]").Replace("_", "[_]").Replace("%", "[%]") + "%'"))
            {
                using (var collection = managementObjectSearcher.Get())
                {
                    foreach (ManagementObject result in collection.Cast<ManagementObject>())
                    {
                        // Entries whose executable path is null or blank are skipped.
                        var path = result?["ExecutablePath"] != null ? result["ExecutablePath"].ToString() : string.Empty;
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            var id = result?["ProcessId"];
                            // WMI reports ProcessId as an unsigned number, so it is converted to
                            // int here.
                            runningProcesses.Add(new RunningProcess(Convert.ToInt32(id), path));
                        }
                    }
                }
            }

            return runningProcesses;
        }
    }
}
