/*
 * Configure finds at most one FileAssociations.xml tagged as deploy config in the package's top
 * folder. RegisterDeploy then hooks validation of that file and, when execution starts, copies it
 * to the target and deploys the target's keys after translating them by the target's deploy scope.
 * Uninstall removes the target's keys, and update registers uninstall and then deploy.
 */
using System;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.FileAssociations
{
    /// <summary>
    /// Copies FileAssociations.xml to the target and writes its keys, ordered for the deploy scope,
    /// when the deploy executes; removes the target's keys on uninstall. A package without the
    /// file has no associations.
    /// </summary>
    public class FileAssociationsComponent : PackageComponent
    {
        private FileAssociationsFile _file;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // The list is built once, so the count check and the lookup below read the same files.
            var files = packageDirectory.RegisterFiles(FileAssociationsFile.Name, new[] { PackageTag.DeployConfig }, SearchOption.TopDirectoryOnly).ToList();
            if (files.Count > 1)
            {
                // Two or more matches fail with all paths listed and leave _file unset.
                return ValidationResult.Failure($"Found more than one file associations file:{Environment.NewLine}{string.Join(Environment.NewLine, files.Select(f => f.FilePath()))}",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.FileAssociations]);
            }

            // Here the count is 0 or 1, so Single cannot throw.
            _file = files.Any() ? new FileAssociationsFile(files.Single().FilePath()) : null;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_file == null)
            {
                return ValidationResult.Success;
            }

            deployWorkflow.OnValidationStarted += (s, e) => e.Add(_file.Validate());
            deployWorkflow.OnExecuteStarted += (s, e) =>
            {
                e.DeploymentTarget.Copy(_file);
                // Keys are read from the target after the copy in the same handler, then reordered
                // by the deploy scope before they are written.
                e.DeploymentTarget.Deploy(e.DeploymentTarget.DeployScope.Translate(e.DeploymentTarget.FileAssociationsKeys));
            };
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            // Removes the target's keys without a scope translation, and registers even when the
            // package has no file.
            uninstallWorkflow.OnExecuteStarted += (s, e) => e.DeploymentTarget.Remove(e.DeploymentTarget.FileAssociationsKeys);
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // Uninstall handlers are registered first; the two results are joined with Add.
            return RegisterUninstall(uninstallWorkflow, target).Add(RegisterDeploy(deployWorkflow, packageDirectory, target));
        }
    }
}
