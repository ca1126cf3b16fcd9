/*
 * Wraps one server command line from the deployment file, expanding its variables to check that
 * the executable exists, to ask whether the command line can be virtualised, and to build a
 * ComServer.
 */
using Fennetia.Container.Core.Com.SerializationObjects;
using Fennetia.Container.Core.ContainerVariables;
using Microsoft.Experimental.IO;
using PeNet;

namespace Fennetia.Container.Core.Com
{
    internal class ComServerExecutable
    {
        private readonly CommandLine _commandLine;
        public string Executable(IVariableExpander expander) => expander.Expand(_commandLine.Executable);

        public ComServerExecutable(CommandLine commandLine)
        {
            _commandLine = commandLine;
        }

        public ComServer ComServer(IVariableExpander e)
        {
            if (!Exists(e))
            {
                throw new System.InvalidOperationException("ComServer " + e.Expand(_commandLine.Executable) + " does not exist.");
            }
            // The ComServer gets the fully expanded command, and its 32-bit flag comes from the PE
            // header of the expanded executable.
            return new ComServer(new CommandLine(e.Expand(_commandLine.Command)), Is32Bit(e));
        }

        public bool Exists(IVariableExpander expander) => LongPathFile.Exists(expander.Expand(_commandLine.Executable));

        public ValidationResult Validate(IVariableExpander expander) => _commandLine.CanVirtualize(expander);

        /// <summary>
        /// The expanded executable is wrapped in a CommandLine again so only its executable part
        /// reaches the PE check.
        /// </summary>
        private bool Is32Bit(IVariableExpander expander) => PeFile.Is32BitPeFile(new CommandLine(expander.Expand(_commandLine.Executable)).Executable);
    }
}
