/*
 * Builds Variables that map %Name% for every Environment.SpecialFolder name to that folder's path
 * on this machine. A VariableMappings table can redirect a name to another folder before the
 * lookup. MachineScope points the per-user desktop, programs, start menu and startup names at
 * their common counterparts, and UserScope does the reverse. Every property access builds a fresh
 * Variables.
 */
using System;
using System.Collections.Generic;
using static System.Environment;
using System.Linq;

namespace Fennetia.Container.Core.ContainerVariables
{
    public static class SystemContextVariables
    {
        public static Variables Default => Create(VariableMappings.Xp());

        /// <summary>
        /// The scope table and the Xp table share no keys, so the + operator, which throws on a
        /// duplicate key, succeeds here.
        /// </summary>
        public static Variables MachineScope =>
            Create(VariableMappings.UserToMachineScope() + VariableMappings.Xp());

        public static Variables UserScope => Create(VariableMappings.MachineToUserScope() + VariableMappings.Xp());

        static Variables Create(VariableMappings mappings)
        {
            var variables = new Variables();
            foreach (var specialFolder
                in Enum.GetNames(typeof(SpecialFolder)).Select(c => $"%{c}%"))
            {
                // Variables.Add throws on a duplicate name, so a placeholder already registered is
                // skipped.
                if (variables.Contains(specialFolder))
                {
                    continue;
                }

                var key = specialFolder.Replace("%", string.Empty);
                // Swaps the name for its redirect before the lookup. Under MachineScope, for
                // example, DesktopDirectory becomes CommonDesktopDirectory, so %DesktopDirectory%
                // resolves to the shared desktop path. Unmapped names pass through unchanged.
                key = mappings.Map(key);
                // The placeholder keeps its original name while its path comes from the mapped
                // folder. GetFolderPath returns an empty string for a folder that does not exist
                // on this system.
                variables.Add(specialFolder, GetFolderPath((SpecialFolder) Enum.Parse(typeof(SpecialFolder), key)));
            }

            return variables;
        }

        /// <summary>
        /// A name-to-name redirect table built only by the factory methods and the + operator, and
        /// never changed afterwards.
        /// </summary>
        sealed class VariableMappings
        {
            readonly Dictionary<string, string> _mappings;

            VariableMappings(Dictionary<string, string> mappings)
            {
                _mappings = mappings;
            }

            public static VariableMappings UserToMachineScope()
            {
                var mappings = new Dictionary<string, string>
                {
                    {SpecialFolder.DesktopDirectory.ToString(), SpecialFolder.CommonDesktopDirectory.ToString()},
                    {SpecialFolder.Programs.ToString(), SpecialFolder.CommonPrograms.ToString()},
                    {SpecialFolder.StartMenu.ToString(), SpecialFolder.CommonStartMenu.ToString()},
                    {SpecialFolder.Startup.ToString(), SpecialFolder.CommonStartup.ToString()}
                };

                return new VariableMappings(mappings);
            }

            public static VariableMappings MachineToUserScope()
            {
                var mappings = new Dictionary<string, string>
                {
                    {SpecialFolder.CommonDesktopDirectory.ToString(), SpecialFolder.DesktopDirectory.ToString()},
                    {SpecialFolder.CommonPrograms.ToString(), SpecialFolder.Programs.ToString()},
                    {SpecialFolder.CommonStartMenu.ToString(), SpecialFolder.StartMenu.ToString()},
                    {SpecialFolder.CommonStartup.ToString(), SpecialFolder.Startup.ToString()}
                };

                return new VariableMappings(mappings);
            }

            public static VariableMappings Xp()
            {
                var mappings = new Dictionary<string, string>();
                // On any other system the table is empty, so Map returns every name unchanged.
                if (!OSVersion.IsWindowsXp)
                {
                    return new VariableMappings(mappings);
                }

                mappings.Add(SpecialFolder.ProgramFilesX86.ToString(), SpecialFolder.ProgramFiles.ToString());
                mappings.Add(SpecialFolder.CommonProgramFilesX86.ToString(), SpecialFolder.CommonProgramFiles.ToString());
                return new VariableMappings(mappings);
            }

            /// <summary>
            /// Copies both tables into a new dictionary. A key present on both sides makes
            /// Dictionary.Add throw ArgumentException.
            /// </summary>
            public static VariableMappings operator +(VariableMappings left, VariableMappings right)
            {
                var mappings = new Dictionary<string, string>();
                foreach (var leftMapping in left._mappings)
                {
                    mappings.Add(leftMapping.Key, leftMapping.Value);
                }

                foreach (var rightMapping in right._mappings)
                {
                    mappings.Add(rightMapping.Key, rightMapping.Value);
                }

                return new VariableMappings(mappings);
            }

            public string Map(string variableName)
            {
                // Unmapped names come back as given, e.g. Fonts stays Fonts.
                return _mappings.TryGetValue(variableName, out var value) ? value : variableName;
            }
        }
    }
}
