/*
 * Package component that copies the contents of the package's ProgData folder to the deployment
 * target, on both deploy and update. Configure captures the folders and files under that folder.
 * The register methods then add two execute-phase handlers in a fixed order: folders are added
 * first, then files are copied.
 */
namespace Fennetia.Container.Core.ProgData
{
    using System.Collections.Generic;
    using System.Linq;
    using Fclp.Internals.Extensions;

    public class ProgDataComponent : PackageComponent
    {
        private IEnumerable<IPackageFile> _files;
        private IEnumerable<PackageFolder> _dirs;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(nameof(ProgDataComponent));
        
        public static string ProgDataFolderName => "ProgData";

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            _files = packageDirectory.SubFilesOf(ProgDataFolderName);
            _dirs = packageDirectory.SubDirectoriesOf(ProgDataFolderName);
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory,
            IDeploymentTarget target)
        {
            // Event handlers run in subscription order, so the folders exist on the target before
            // any file is copied into them.
            deployWorkflow.OnExecuteStarted += DeployDirs;
            deployWorkflow.OnExecuteStarted += DeployFiles;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow,
            IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            deployWorkflow.OnExecuteStarted += DeployDirs;
            deployWorkflow.OnExecuteStarted += DeployFiles;
            return ValidationResult.Success;
        }
        
        private void DeployDirs(object sender, DeploymentEventArgs e)
        {
            var target = e.DeploymentTarget;
            Log.Info($"Starting copy of {ProgDataFolderName} folders to {target}");
            // Folders are added one at a time through the Fclp ForEach extension.
            _dirs.ForEach(target.Add);
            Log.Info($"Finished copy of {ProgDataFolderName} folders to {target}");
        }

        private void DeployFiles(object sender, DeploymentEventArgs e)
        {
            var target = e.DeploymentTarget;
            Log.Info($"Starting copy of {ProgDataFolderName} files to {target}");
            // Files are copied in parallel, so target.Copy may run on several threads at once and
            // the copy order is not fixed; ForAll returns only after every copy has finished.
            _files.AsParallel().ForAll(target.Copy);
            Log.Info($"Finished copy of {ProgDataFolderName} files to {target}");
        }
    }
}
