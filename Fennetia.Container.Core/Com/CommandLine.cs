/*
 * Splits a COM server command line into its executable and arguments, accepting a path wrapped in
 * double or single quotes or an unquoted path ending in .exe. Virtualize checks that the expanded
 * executable exists and parses as a PE file, then swaps the executable for an AavLauncher32 or
 * AavLauncher64 command chosen by the file's bitness. Instances are immutable, and equality and
 * hashing ignore case.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using PeNet;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.Com
{
    public sealed class CommandLine : IEquatable<CommandLine>
    {
        public static readonly CommandLine Empty = new CommandLine(string.Empty);

        public string Command { get; }

        public CommandLine(string command)
        {
            Command = command;
        }

        [PublicAPI]
        public bool HasTargetPath => !string.IsNullOrEmpty(Command);

        [PublicAPI]
        public string Args()
        {
            // Equal lengths mean the command is the executable alone, so there are no arguments.
            if (Command.Length == Executable.Length)
            {
                return string.Empty;
            }
            // Leading quotes and spaces are dropped so the executable starts at index 0, and the
            // extra 1 skips its closing quote or separating space: "C:\a b\s.exe" -x trims to C:\a
            // b\s.exe" -x, and Substring(13) gives " -x", trimmed to -x.
            return Command.TrimStart(new[] { '"' })
                .TrimStart(new[] { '\'' })
                .TrimStart(' ')
                .Substring(Executable.Length + 1)
                .Trim();
        }

        public bool HasExecutable => !string.IsNullOrEmpty(Executable);

        public string Executable
        {
            get
            {
                // FindExecutableSurroundedIn returns Command unchanged when the command does not
                // start with that quote, so equality with Command means no quoted form was found.
                var executable = FindExecutableSurroundedIn("\"");
                if (executable == Command)
                {
                    executable = FindExecutableSurroundedIn("'");
                }

                if (executable != Command)
                {
                    return executable;
                }

                // Unquoted fallback: the path runs up to the first .exe, matched
                // case-insensitively, which must end the command or be followed by whitespace;
                // C:\s.exe -x gives C:\s.exe while C:\s.exec gives an empty string.
                var executableMarkerIndex = Command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (executableMarkerIndex == -1)
                {
                    return string.Empty;
                }

                if (Command.Length == executableMarkerIndex + 4)
                {
                    return Command;
                }

                if (!char.IsWhiteSpace(Command[executableMarkerIndex + 4]))
                {
                    return string.Empty;
                }

                return Command.Substring(0, executableMarkerIndex + 4);
            }
        }

        public CommandLine Virtualize(IVariableExpander expander, string aavDir)
        {
            var can = CanVirtualize(expander);
            if (!can.IsValid)
            {
                throw new ComDeploymentException(string.Join(",", can.ValidationMessages));
            }

            // Throws ComDeploymentException when CanVirtualize fails. Every occurrence of the
            // unexpanded executable, with its quotes when it is quoted, is replaced by the
            // launcher command, which quotes the path itself.
            var executable = new[] { "\"", "'" }.Select(q => q + Executable + q).FirstOrDefault(Command.Contains) ?? Executable;
            return new CommandLine(Command.Replace(executable, VirtualPath(expander.Expand(Executable), aavDir)));
        }

        public ValidationResult CanVirtualize(IVariableExpander expander)
        {
            var executable = expander.Expand(Executable);
            if (!File.Exists(executable))
            {
                return ValidationResult.Failure($@"{executable} not found.",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComDeployment]);
            }

            try
            {
                // Called only for the exception it may throw; a file that fails to parse becomes a
                // validation failure carrying the exception message.
                Is32Bit(executable);
            }
            catch (Exception e)
            {
                return ValidationResult.Failure(e.Message,
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComDeployment]);
            }

            return ValidationResult.Success;
        }

        private string VirtualPath(string serverPath, string aavDir)
        {
            // The launcher's bitness follows the server's and the server path is re-quoted,
            // producing for example "<aavDir>\AavLauncher32.exe" /ContainerRun "C:\s.exe".
            if (!Is32Bit(serverPath))
            {
                return $"\"{Path.Combine(aavDir, "AavLauncher64.exe")}\" /ContainerRun {Quoted(serverPath)}";
            }

            return $"\"{Path.Combine(aavDir, "AavLauncher32.exe")}\" /ContainerRun {Quoted(serverPath)}";
        }

        private static bool Is32Bit(string serverPath)
        {
            try
            {
                return new PeFile(serverPath).Is32Bit;
            }
            catch (IndexOutOfRangeException e)
            {
                throw new ArgumentException($"{serverPath} is not a valid com executable.", e);
            }
        }

        private string FindExecutableSurroundedIn(string surroundedCharacter)
        {
            var commandInputNoStartSpaces = Command.TrimStart(' ');
            if (!commandInputNoStartSpaces.StartsWith(surroundedCharacter))
            {
                return Command;
            }

            // Splitting "C:\s.exe" -x on the quote gives three pieces: empty, the path, and the
            // rest. Other counts, from an unclosed quote or further quoted arguments, fall back to
            // checking the second piece alone.
            var executableAndRestBySplitter = commandInputNoStartSpaces.Split(surroundedCharacter.ToCharArray());
            if (executableAndRestBySplitter.Length != 3)
            {
                if (!executableAndRestBySplitter[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return executableAndRestBySplitter[1];
            }

            // When the quoted text has spaces and does not end in .exe, its first space-separated
            // piece must end in .exe and is returned.
            var restOfExecutableName = executableAndRestBySplitter[1].Split(' ');
            // For example "C:\s.exe -x" gives the piece C:\s.exe -x, whose first space-separated
            // part C:\s.exe is returned.
            if (restOfExecutableName.Length > 1 && !executableAndRestBySplitter[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                if (!restOfExecutableName[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }
                return restOfExecutableName[0];
            }

            if (!executableAndRestBySplitter[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return executableAndRestBySplitter[1];
        }

        private static string Quoted(string arg)
        {
            // Surrounding double quotes are stripped first so an already quoted path is not quoted
            // twice.
            return "\"" + arg.Trim('\"') + "\"";
        }

        public override string ToString()
        {
            return $"CommandLine: {Command}";
        }

        public CommandLine Expand(IVariableExpander expander)
        {
            return new CommandLine(expander.Expand(Command));
        }

        public bool Equals(CommandLine other)
        {
            if (other is null)
            {
                return false;
            }
            // Commands differing only in case are equal, matching the case-insensitive hash in
            // GetHashCode.
            return ReferenceEquals(this, other) || string.Equals(Command, other.Command, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return obj.GetType() == GetType() && Equals((CommandLine) obj);
        }

        public override int GetHashCode()
        {
            return Command == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Command);
        }
    }
}
