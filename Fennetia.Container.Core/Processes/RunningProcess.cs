/*
 * Describes one running process by its id and executable path, and offers the checks and actions
 * used on it: whether it runs from a deployment folder, whether it belongs to a service, and
 * forced termination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Services;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Processes
{
    public class RunningProcess
    {
        private readonly int _processId;
        private readonly string _processExecutable;
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger("RunningProcess");


        public RunningProcess(int processId, string processExecutable)
        {
            _processId = processId;
            _processExecutable = processExecutable;
        }

        /// <summary>
        /// True only for executables below deployDir, never for a path equal to deployDir itself.
        /// The comparison is a case-insensitive prefix match on normalised strings that ends at a
        /// separator, so a sibling folder such as deployDir2 does not match.
        /// </summary>
        public bool IsLaunchedIn(string deployDir)
        {
            var normalizedDeployDir = MakePathValid(deployDir);
            var normalizedProcessPath = MakePathValid(_processExecutable);
            return !normalizedProcessPath.Equals(normalizedDeployDir, StringComparison.OrdinalIgnoreCase) &&
                   normalizedDeployDir.IsParent(normalizedProcessPath);
        }

        /// <summary>
        /// Matches when any of the given services recognises this executable path; the expander is
        /// passed to each service's check.
        /// </summary>
        public bool IsService(IEnumerable<Service> services, IVariableExpander expander)
        {
            return services.Any(s => s.IsProcess(_processExecutable, expander));
        }


        /// <summary>
        /// Strips surrounding double quotes, turns forward slashes into backslashes and drops
        /// trailing backslashes, so a quoted C:/Apps/Tool/ becomes C:\Apps\Tool.
        /// </summary>
        private static string MakePathValid(string path)
        {
            return path.Trim('\"').Replace('/', '\\').TrimEnd('\\');
        }

        public void Terminate()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, and that
                // case is logged as already killed.
                using (var process = Process.GetProcessById(_processId))
                {
                    if (process.HasExited)
                    {
                        return;
                    }

                    // WaitForExit without a timeout blocks until the process ends; the success
                    // message is logged only if the process has exited.
                    process.Kill();
                    process.WaitForExit();
                    if (!process.HasExited)
                    {
                        return;
                    }

                    _log.Debug(
                        $"The process {_processExecutable} with the following process id: {_processId} has been killed successfully.");
                }
            }
            catch (ArgumentException)
            {
                _log.Debug(
                    $"The process {_processExecutable} with the following process id: {_processId} has already been killed.");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Access or kill failures surface as ProcessException, with the Win32 error kept
                // as the inner exception.
                throw new ProcessException(
                    $"Unable to kill process {_processExecutable} with the following process id: {_processId}.", e);
            }
        }
    }
}
