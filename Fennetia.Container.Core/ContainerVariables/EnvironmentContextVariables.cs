/*
 * Builds an expander from the process environment, mapping each variable to a %NAME% placeholder.
 * It then chains a second expander that supplies %SystemRoot% and %SystemDrive% from the registry
 * when the process lacks either value. The special expander runs on the output of the environment
 * one.
 */
using System;
using System.Collections;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.ContainerVariables
{
    public static class EnvironmentContextVariables
    {
        const string SystemRootPlaceholder = "%SystemRoot%",
            SystemDrivePlaceholder = "%SystemDrive%",
            SystemRootRegistryValue = "SystemRoot",
            KeyPathToSystemEnvironmentVariables = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static IVariableExpander Create()
        {
            var variables = new Variables();
            foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
            {
                // Each value is expanded against the environment before it is stored, so a value
                // such as %SystemRoot%\System32 is held already resolved.
                variables.Add($"%{variable.Key}%", Environment.ExpandEnvironmentVariables(variable.Value.ToString()));
            }

            return variables.Merge(SpecialEnvironmentVariables());
        }

        static IVariableExpander SpecialEnvironmentVariables()
        {
            var vars = new Variables();
            var drive = Environment.GetEnvironmentVariable("SYSTEMDRIVE", EnvironmentVariableTarget.Process);
            var root = Environment.GetEnvironmentVariable("SYSTEMROOT", EnvironmentVariableTarget.Process);
            // The registry is read only when SYSTEMDRIVE or SYSTEMROOT is missing from the
            // process. Otherwise an empty expander is returned, and the environment loop already
            // covers both names.
            if (string.IsNullOrEmpty(drive) || string.IsNullOrEmpty(root))
            {
                root = Key.Create(KeyPathToSystemEnvironmentVariables).Read(SystemRootRegistryValue).Object.ToString();
                // The drive is the text up to and including the first colon, e.g. C:\Windows gives
                // C:. A root with no colon gives IndexOf -1, so the drive is an empty string.
                drive = root.Substring(0, root.IndexOf(':') + 1);
                vars.Add(SystemRootPlaceholder, root);
                vars.Add(SystemDrivePlaceholder, drive);
            }
            return vars;
        }
    }
}
