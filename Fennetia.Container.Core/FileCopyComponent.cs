/*
 * Copies the package content that no other component claimed. On deploy and on update it hooks the
 * start of the deploy workflow, then adds every unmatched folder to the target and copies every
 * unmatched file. The handler reads the directory saved by Configure, not the one passed to the
 * Register methods, so Configure must run before the workflow executes.
 */
namespace Fennetia.Container.Core
{
    public class FileCopyComponent : PackageComponent
    {
        private IPackageDirectory _packageDirectory;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            _packageDirectory = packageDirectory;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            deployWorkflow.OnExecuteStarted += DeployFiles;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            deployWorkflow.OnExecuteStarted += DeployFiles;
            return ValidationResult.Success;
        }

        private void DeployFiles(object sender, DeploymentEventArgs e)
        {
            foreach (var unmatchedConfigurationFolder in _packageDirectory.UnmatchedDirs)
            {
                e.DeploymentTarget.Add(unmatchedConfigurationFolder);
            }

            foreach (var unmatchedConfigurationFile in _packageDirectory.UnmatchedFiles)
            {
                e.DeploymentTarget.Copy(unmatchedConfigurationFile);
            }
        }
    }
}
