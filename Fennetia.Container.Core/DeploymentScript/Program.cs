/*
 * Runs one external program for a deployment script step, chosen by a run condition. Run expands
 * the path, arguments and working directory through the given variable expander, applies any
 * requested shims, starts the process without the shell and hands it to the wait condition. A
 * failure while starting or waiting is rethrown as RunProgramException with the expanded values.
 * The shims already installed on the machine are read from the shim database once per instance and
 * cached. Equality and hashing compare the launch settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Shims;
using log4net;

namespace Fennetia.Container.Core.DeploymentScript
{
    public class Program : IRunnable
    {
        private readonly ILog _log = LogManager.GetLogger("Program");
        /// <summary>
        /// Cache behind ShimsOnMachine: null until the first read, then a list that stays set even
        /// when reading the database fails.
        /// </summary>
        private List<string> _shimsOnMachine;

        /// <summary>
        /// A null wait condition becomes WaitCondition.None and null shims become an empty list, so
        /// Run and Equals never see null for either; order is only written to the log.
        /// </summary>
        public Program(string runCondition, string programPath, string args, string workingDirectory,
            ProcessWindowStyle processWindowStyle, WaitCondition waitCondition = null, int order = 0, IEnumerable<string> shims = null)
        {
            _runCondition = runCondition;
            _programPath = programPath;
            _args = args;
            _workingDirectory = workingDirectory;
            _processWindowStyle = processWindowStyle;
            _waitTimeout = waitCondition ?? WaitCondition.None;
            _order = order;
            _shims = shims ?? new List<string>();
        }

        public void Run(IVariableExpander variableExpander)
        {
            string expandedPath = variableExpander.Expand(_programPath);
            string expandedArgs = variableExpander.Expand(_args);
            string expandedWorkingDir = variableExpander.Expand(_workingDirectory);

            _log.Info(String.Format("Running runCondition '{0}' with path '{1}' in working directory '{2}' with arguments '{3}', order: {4}",
                _runCondition, expandedPath, expandedWorkingDir, expandedArgs, _order));

            // Shims are applied before the process starts and outside the try block, so an
            // exception from a shim propagates unchanged rather than as RunProgramException.
            ApplyShims();

            // Only the Hidden style also sets CreateNoWindow; every other style leaves it false.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    WorkingDirectory = expandedWorkingDir,
                    Arguments = expandedArgs,
                    FileName = expandedPath,
                    WindowStyle = _processWindowStyle,
                    CreateNoWindow = _processWindowStyle == ProcessWindowStyle.Hidden
                };

            try
            {
                using (Process program = Process.Start(processStartInfo))
                {
                    // The wait condition decides whether and how long to wait; disposing the
                    // Process object afterwards releases the handle but does not stop the program.
                    _waitTimeout.Wait(program);
                }
            }
            catch (Exception e)
            {
                throw new RunProgramException(
                    "Error running the runCondition '" + _runCondition +
                            "' with path '" + expandedPath + 
                            "' in working directory '" + expandedWorkingDir +
                            "' with arguments '" + expandedArgs + "'", e);
            }
        }

        public bool CanRunOnCondition(string runCondition)
        {
            // A step whose run condition is "Always" matches any requested condition; otherwise
            // the names must match ignoring case, e.g. "install" matches "Install".
            return string.Equals(_runCondition, runCondition, StringComparison.OrdinalIgnoreCase) 
                || string.Equals(_runCondition, "Always", StringComparison.OrdinalIgnoreCase);
        }

        private void ApplyShims()
        {
            foreach (var shimToApply in _shims)
            {
                Shim shim = new Shim(shimToApply, ShimsOnMachine);
                shim.Apply();
            }
        }

        private IEnumerable<string> ShimsOnMachine
        {
            get
            {
                // Once set, the list is returned without opening the database again, even when it
                // is empty after a failed read.
                if (_shimsOnMachine != null)
                {
                    return _shimsOnMachine;
                }

                try
                {
                    _shimsOnMachine = new List<string>();
                    using (var shimDatabase = new ShimDatabase())
                    {
                        _shimsOnMachine.AddRange(shimDatabase.ShimsAvailable());
                    }
                }
                catch
                {
                    // On any error the partly filled list is replaced by an empty one, so shims
                    // are applied with no known installed shims and the error is only logged.
                    _shimsOnMachine = new List<string>();
                    _log.Error("Error(s) while trying to open or read the shims' database.");
                }

                return _shimsOnMachine;
            }
        }

        private bool Equals(Program other)
        {
            // Strings compare case-sensitively here; the shims count as equal when every shim of
            // this instance is also among the other's, ignoring case. Order and wait condition are
            // not compared.
            return string.Equals(_runCondition, other._runCondition) && string.Equals(_programPath, other._programPath) &&
                   string.Equals(_args, other._args) && string.Equals(_workingDirectory, other._workingDirectory) &&
                   _processWindowStyle == other._processWindowStyle
                   && !_shims.Except(other._shims, StringComparer.OrdinalIgnoreCase).Any();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Program) obj);
        }

        public override int GetHashCode()
        {
            // Combines fields with multiplier 397 and lets the product wrap; it uses only fields
            // that Equals also compares and leaves out shims, so equal instances get equal hashes.
            unchecked
            {
                int hashCode = (_programPath != null ? _programPath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (_args != null ? _args.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (_runCondition != null ? _runCondition.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (_workingDirectory != null ? _workingDirectory.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int) _processWindowStyle;
                return hashCode;
            }
        }

        readonly string _runCondition;
        readonly string _programPath;
        readonly string _args;
        readonly string _workingDirectory;
        private readonly IEnumerable<string> _shims;
        readonly ProcessWindowStyle _processWindowStyle;
        readonly WaitCondition _waitTimeout;
        private readonly int _order;
    }
}
