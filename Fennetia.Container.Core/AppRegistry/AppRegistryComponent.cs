/*
 * Plugs the application registry into the package workflows. Configure requires exactly one
 * AppRegistry.xml at the top of the package directory, tags it as run configuration, and builds
 * the AppRegistryFile and the AppRegistry from it. Each Register method returns Success without
 * subscribing to anything when Configure did not set the file. Deploy and update copy the file to
 * the target and write the keys at that point if the target asks for deploy-time writes; otherwise
 * RegisterRun writes them when the run workflow starts. Update and uninstall remove the keys
 * through the target, and a finished update deploy refreshes the file's last modified date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core.AppRegistry
{
    public class AppRegistryComponent : PackageComponent
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("AppRegistryComponent");
        private AppRegistryFile _appRegistryFile;
        private IPackageFile _appRegistryPackageFile;
        private AppRegistry _appRegistry;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // ToList runs the registration once, so that the count check and Single below both
            // work on the same list.
            var appRegistryFiles = packageDirectory.RegisterFiles("AppRegistry.xml", new List<PackageTag> {PackageTag.RunConfig}, SearchOption.TopDirectoryOnly).ToList();
            if (appRegistryFiles.Count > 1)
            {
                // The failure message lists every matching file path, one per line, so the
                // duplicates can be found.
                return ValidationResult.Failure("Found more than one AppRegistry.xml file:" + Environment.NewLine + string.Join(Environment.NewLine, appRegistryFiles.Select(s => s.FilePath())) + ".");
            }
            
            if (!appRegistryFiles.Any())
            {
                return ValidationResult.Failure("No app registry file found matching AppRegistry.xml.");
            }
            else
            {
                _appRegistryPackageFile = appRegistryFiles.Single();
                _appRegistryFile = new AppRegistryFile(_appRegistryPackageFile.FilePath());
                // The AppRegistry receives the unexpanded RootKey template; the placeholders are
                // expanded later, when the keys are run or removed.
                _appRegistry = new AppRegistry(AppRegistry.RootKey, _appRegistryFile);
                return ValidationResult.Success;
            }
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory,
            IDeploymentTarget target)
        {
            if (_appRegistryFile == null)
            {
                return ValidationResult.Success;
            }

            deployWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += CopyAppRegistryFile;
            // ShouldWriteRegistryOnDeploy is checked when execution starts, not at registration,
            // and this handler is subscribed after the file copy handler.
            deployWorkflow.OnExecuteStarted += delegate (object s, DeploymentEventArgs e)
            {
                if (target.ShouldWriteRegistryOnDeploy()) WriteRegistry(target, e);
            };

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow,
            IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_appRegistryFile == null)
            {
                return ValidationResult.Success;
            }

            uninstallWorkflow.OnValidationStarted += Validate;
            // During an update, the keys written by the previous deploy are removed while the
            // uninstall workflow executes.
            uninstallWorkflow.OnExecuteStarted += Remove;

            deployWorkflow.OnExecuteStarted += CopyAppRegistryFile;
            deployWorkflow.OnExecuteStarted += delegate (object s, DeploymentEventArgs e)
            {
                if (target.ShouldWriteRegistryOnDeploy()) WriteRegistry(target, e);
            };
            // After the deploy finishes, the file's last modified date is updated; AppRegistry.Run
            // compares this date with the stored one to choose between an upgrade and no change.
            deployWorkflow.OnExecuteFinished += delegate (object s, DeploymentEventArgs e)
            {
                _appRegistryFile.UpdateLastModifiedDate();
            };
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            if (_appRegistryFile == null)
            {
                return ValidationResult.Success;
            }

            uninstallWorkflow.OnExecuteStarted += Remove;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterRun(Workflow runWorkflow, String[] runConditions, IVariableExpander expander,
            IDeploymentTarget deploymentTarget)
        {
            if (_appRegistryFile == null)
            {
                return ValidationResult.Success;
            }

            // When the keys are written at deploy time, the run workflow gets no handler, so they
            // are not written again on every run.
            if (deploymentTarget.ShouldWriteRegistryOnDeploy())
            {
                Log.Info("Not writing app registry keys as they were written at deploy time.");
                return ValidationResult.Success;
            }

            runWorkflow.OnExecuteStarted += delegate (object s, DeploymentEventArgs e)
            {
                WriteRegistry(deploymentTarget, e);
            };

            return ValidationResult.Success;

        }

        private void Remove(object sender, DeploymentEventArgs e)
        {
            // The target carries out the removal by calling AppRegistry.Remove.
            e.DeploymentTarget.Remove(_appRegistry);
        }

        private void CopyAppRegistryFile(object sender, DeploymentEventArgs e)
        {
            e.DeploymentTarget.Copy(_appRegistryPackageFile);
        }

        private void Validate(object sender, ValidationEventArgs e)
        {
            e.Add(_appRegistryFile.Validate());
        }

        private void WriteRegistry(IDeploymentTarget target, DeploymentEventArgs e)
        {
            Log.Info("Writing app registry keys.");
            // The expander comes from the target passed at registration, while the run itself goes
            // through the target carried by the event.
            e.DeploymentTarget.Run(_appRegistry, target.VariableExpander);
        }
    }
}
