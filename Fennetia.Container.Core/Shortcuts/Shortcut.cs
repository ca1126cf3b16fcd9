/*
 * Creates and removes one shortcut file for a package. Deploy expands the location, target and
 * other fields, makes the folder and writes the link through the WScript.Shell COM object. Remove
 * deletes the link file if it exists. ShortcutOrder sorts shortcuts by whether their location is a
 * machine one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core.Shortcuts
{
    /// <summary>
    /// A .lnk file named Name in the folder Location, e.g. %Programs%\Vendor. Locations under the
    /// all-users folders (%Common…%) are machine shortcuts. The link is written by the Windows shell.
    /// </summary>
    public class Shortcut : IDeployable, IRemovable
    {
        private readonly string _name;
        private readonly string _location;
        private readonly string _target;
        private readonly string _arguments;
        private readonly string _workingDirectory;
        private readonly string _icon;
        private readonly string _description;

        public Shortcut(string name, string location, string target, string arguments, string workingDirectory, string icon, string description)
        {
            _name = name;
            _location = location;
            _target = target;
            _arguments = arguments;
            _workingDirectory = workingDirectory;
            _icon = icon;
            _description = description;
        }

        /// <summary>
        /// A null location counts as a user entry. The test runs on the unexpanded location, so
        /// %CommonPrograms%\Vendor is a machine entry.
        /// </summary>
        public bool IsMachineEntry => (_location ?? string.Empty).StartsWith("%Common", StringComparison.OrdinalIgnoreCase);

        public bool IsUserEntry => !IsMachineEntry;

        private string LinkPath(IVariableExpander expander) => Path.Combine(expander.Expand(_location), _name + ".lnk");

        public void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            var linkPath = LinkPath(variableExpander);
            // The link's folder is created first so Save has a place to write; an existing folder
            // is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath));
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = variableExpander.Expand(_target);
            // Arguments, working directory and description fall back to empty when they are null.
            link.Arguments = variableExpander.Expand(_arguments) ?? string.Empty;
            link.WorkingDirectory = variableExpander.Expand(_workingDirectory) ?? string.Empty;
            link.Description = _description ?? string.Empty;
            // IconLocation is set only when an icon is given, and the shell's default is kept
            // otherwise.
            if (!string.IsNullOrEmpty(_icon))
            {
                link.IconLocation = variableExpander.Expand(_icon);
            }
            link.Save();
        }

        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            var linkPath = LinkPath(variableExpander);
            // A missing link is not an error, and the folder is left in place even when it is
            // empty.
            if (File.Exists(linkPath))
            {
                File.Delete(linkPath);
            }
        }

        public override string ToString()
        {
            // Uses the unexpanded location, for example %Programs%\Vendor\App.lnk.
            return Path.Combine(_location ?? string.Empty, _name + ".lnk");
        }
    }

    public static class ShortcutOrder
    {
        /// <summary>
        /// User shortcuts first, so a machine shortcut written to the same place comes last.
        /// </summary>
        public static IEnumerable<Shortcut> UserFirst(this IEnumerable<Shortcut> shortcuts) => shortcuts.OrderBy(s => s.IsMachineEntry);

        /// <summary>
        /// OrderBy puts false before true and keeps the input order within each group, so machine
        /// shortcuts come first in their given order.
        /// </summary>
        public static IEnumerable<Shortcut> MachineFirst(this IEnumerable<Shortcut> shortcuts) => shortcuts.OrderBy(s => s.IsUserEntry);
    }
}
