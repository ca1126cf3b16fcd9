/*
 * Package component that finds the single package metadata file at the top of the package
 * directory and hooks its validation and copy step into the workflows. Configure has to run first.
 * It registers matching files under the deploy-config tag and fails on zero or several matches;
 * otherwise it keeps both the package file and a PackageMetadataFile wrapper. The Register methods
 * attach handlers only when Configure succeeded, so a component whose Configure failed adds
 * nothing to any workflow.
 */
using System;
using System.Linq;

namespace Fennetia.Container.Core.Metadata
{
    using Exceptions;
    using ContainerVariables;
    using IO = System.IO;

    public class PackageMetadataComponent : PackageComponent
    {
        private IPackageFile _metadataPackageFile;
        private PackageMetadataFile _metadataFile;
        
        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // ToList enumerates the search once, so Any, Count and Single below don't repeat it.
            var foundFiles = packageDirectory.RegisterFiles(PackageMetadataFile.Name, new[]{PackageTag.DeployConfig}, IO.SearchOption.TopDirectoryOnly).ToList();   
            if (!foundFiles.Any())
            {
                return ValidationResult.Failure($"No package metadata file found matching {PackageMetadataFile.Name}",
                    Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Metadata]);
            }
            // Each matching path goes on its own line, so the failure message names every
            // candidate.
            if (foundFiles.Count > 1)
            {
                return ValidationResult.Failure(
                    $"Found more than one package metadata file:{Environment.NewLine}{string.Join(Environment.NewLine, foundFiles.Select(sf => sf.FilePath()))}",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Metadata]);
            }

            _metadataPackageFile = foundFiles.Single();
            _metadataFile = new PackageMetadataFile(_metadataPackageFile.FilePath());
            return ValidationResult.Success;
        }
        
        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // _metadataFile is null when Configure was not called or failed; returning Success
            // keeps the component out of the workflow instead of adding a second failure.
            if (_metadataFile == null)
            {
                return ValidationResult.Success;
            }
            deployWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += Deploy;
            return ValidationResult.Success;
        }
        
        private void Deploy(object sender, DeploymentEventArgs e)
        {
            e.DeploymentTarget.Copy(_metadataPackageFile);
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_metadataFile == null)
            {
                return ValidationResult.Success;
            }
            // On update the metadata is checked during the uninstall workflow's validation phase,
            // while the copy happens when the deploy workflow executes.
            uninstallWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += Deploy;
            return ValidationResult.Success;
        }
        
        /// <summary>
        /// Uninstall only adds the validation step; no copy or delete handler is attached here.
        /// </summary>
        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            if (_metadataFile == null)
            {
                return ValidationResult.Success;
            }
            uninstallWorkflow.OnValidationStarted += Validate;
            return ValidationResult.Success;
        }
        private void Validate(object sender, ValidationEventArgs e)
        {
            Log.Info($"Validating metadata");
            // PackageMetadataFile.Validate re-reads the file from disk, so the check covers its
            // contents at validation time, not at Configure time.
            e.Add(_metadataFile.Validate());
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(nameof(PackageMetadataComponent));
    }
}
