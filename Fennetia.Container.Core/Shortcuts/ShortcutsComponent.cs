/*
 * Makes a package's single top-level shortcuts file part of its deploy, uninstall and update
 * workflows. Configure finds the file and stores it in _shortcutsFile, which every Register method
 * reads. Each Register method only subscribes handlers to workflow events, so nothing runs until
 * the workflow raises them. During deployment the handlers validate the file, copy it to the
 * target, translate its shortcuts into the target's deploy scope and install them. Uninstall
 * removes whatever shortcuts the target currently reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.Shortcuts
{
    public class ShortcutsComponent : PackageComponent
    {
        private static readonly ILog Log = LogManager.GetLogger("ShortcutsComponent");

        private ShortcutsFile _shortcutsFile;
        /// <summary>
        /// Only exactly one match is accepted. No match and two or more matches fail with different
        /// shortcut-specific error codes, and in both cases _shortcutsFile stays unset.
        /// </summary>
        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            var files = packageDirectory.RegisterFiles(ShortcutsFile.Name, new[] { PackageTag.DeployConfig }, SearchOption.TopDirectoryOnly).ToList();
            if (!files.Any())
            {
                return ValidationResult.Failure("No shortcuts file found matching " + ShortcutsFile.Name,
                    Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Shortcuts]);
            }
            if (files.Count > 1)
            {
                // With two matches, the message lists both file paths, one per line, so the user
                // can see which files conflict.
                return ValidationResult.Failure(
                    "Found more than one shortcuts file:" + Environment.NewLine +
                        string.Join(Environment.NewLine, files.Select(sf => sf.FilePath())),
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Shortcuts]
                );
            }

            _shortcutsFile = new ShortcutsFile(files.Single().FilePath());
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // A null _shortcutsFile means Configure did not accept a file. Returning success lets
            // a package without shortcuts continue with no handlers attached.
            if (_shortcutsFile == null)
            {
                return ValidationResult.Success;
            }

            deployWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += Deploy;

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            if (_shortcutsFile == null)
            {
                return ValidationResult.Success;
            }

            uninstallWorkflow.OnExecuteStarted += Remove;

            return ValidationResult.Success;
        }

        /// <summary>
        /// During an update, validation and removal of the old shortcuts are attached to the
        /// uninstall workflow. Installing the new shortcuts is attached to the deploy workflow.
        /// </summary>
        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory,
            IDeploymentTarget target)
        {
            if (_shortcutsFile == null)
            {
                return ValidationResult.Success;
            }
            uninstallWorkflow.OnValidationStarted += Validate;
            uninstallWorkflow.OnExecuteStarted += Remove;
            deployWorkflow.OnExecuteStarted += Deploy;
            return ValidationResult.Success;
        }

        private void Remove(object sender, DeploymentEventArgs e)
        {
            Log.Info("Uninstalling shortcuts.");
            // Removes the shortcuts the target reports as installed, not those listed in the
            // current file, so earlier installs are cleaned up.
            e.DeploymentTarget.Remove(e.DeploymentTarget.Shortcuts);
            Log.Info("Shortcuts uninstalled.");
        }

        private void Deploy(object sender, DeploymentEventArgs e)
        {
            Log.Info("Installing shortcuts.");
            e.DeploymentTarget.Copy(_shortcutsFile);
            // Shortcut definitions are mapped through the target's deploy scope before
            // installation, so their final form depends on where the package is deployed.
            var shortcuts = e.DeploymentTarget.DeployScope.Translate(_shortcutsFile.Shortcuts());
            e.DeploymentTarget.Deploy(shortcuts);
            // Runs after the shortcuts are installed so the shell picks up their icons.
            new IconCache().Refresh();
            Log.Info("Shortcuts installed.");
        }

        private void Validate(object sender, ValidationEventArgs e)
        {
            Log.Info("Validating shortcuts file.");
            e.Add(_shortcutsFile.Validate());
        }
    }

    internal class IconCache
    {
        /// <summary>
        /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST and two null item pointers tells the Windows shell
        /// that file associations changed, which makes it refresh its cached icons.
        /// </summary>
        private const int ShcneAssocchanged = 0x08000000;
        private const int ShcnfIdlist = 0;

        [DllImport("Shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public virtual void Refresh()
        {
            SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
