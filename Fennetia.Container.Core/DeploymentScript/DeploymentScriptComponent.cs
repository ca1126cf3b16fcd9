/*
 * Runs DeploymentScript.xml programs around the deploy and uninstall workflows. Configure must run
 * first: it finds at most one such file tagged as deploy config in the package's top folder and
 * keeps it in the two fields. RegisterDeploy reads those fields to hook validation, a copy plus
 * pre-install step, and a post-install step onto the deploy workflow. Uninstall reads its programs
 * from the target's script, not the package's, and update registers both, uninstall first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.DeploymentScript
{
    /// <summary>
    /// Runs the programs of DeploymentScript.xml: pre-install when the deploy executes and
    /// post-install when it has finished executing; on uninstall the same for the deployed script.
    /// A package without the file has no script.
    /// </summary>
    public class DeploymentScriptComponent : PackageComponent
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(nameof(DeploymentScriptComponent));
        private IPackageFile _scriptPackageFile;
        private DeploymentScriptFile _scriptFile;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // Only the top folder is searched; the list is built once so the count check and
            // SingleOrDefault see the same files.
            var files = packageDirectory.RegisterFiles(DeploymentScriptFile.Name, new[] { PackageTag.DeployConfig }, SearchOption.TopDirectoryOnly).ToList();
            if (files.Count > 1)
            {
                // Two or more matches fail with every path, one per line, and leave both fields
                // unset.
                return ValidationResult.Failure($"Found more than one deployment script file:{Environment.NewLine}{string.Join(Environment.NewLine, files.Select(f => f.FilePath()))}",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.DeploymentScript]);
            }

            // With no match both fields stay null, which RegisterDeploy reads as no script.
            _scriptPackageFile = files.SingleOrDefault();
            _scriptFile = _scriptPackageFile == null ? null : new DeploymentScriptFile(_scriptPackageFile.FilePath());
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_scriptFile == null)
            {
                return ValidationResult.Success;
            }

            deployWorkflow.OnValidationStarted += (s, e) => e.Add(_scriptFile.Validate());
            deployWorkflow.OnExecuteStarted += (s, e) =>
            {
                // The script file is copied to the target before its pre-install programs run, in
                // the same handler.
                e.DeploymentTarget.Copy(_scriptPackageFile);
                // DeploymentScript() reads the file again at each call, so a file that no longer
                // parses throws here.
                Run("pre-install", _scriptFile.DeploymentScript().PreInstallationPrograms, e.DeploymentTarget);
            };
            deployWorkflow.OnExecuteFinished += (s, e) => Run("post-install", _scriptFile.DeploymentScript().PostInstallationPrograms, e.DeploymentTarget);
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            // Uses the script held by the target, and registers without a null check, so it runs
            // even when the new package has no script.
            uninstallWorkflow.OnExecuteStarted += (s, e) => Run("pre-uninstall", e.DeploymentTarget.DeploymentScript.PreUninstallationPrograms, e.DeploymentTarget);
            uninstallWorkflow.OnExecuteFinished += (s, e) => Run("post-uninstall", e.DeploymentTarget.DeploymentScript.PostUninstallationPrograms, e.DeploymentTarget);
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // Uninstall handlers are registered before the deploy ones, and the two results are
            // joined with Add.
            return RegisterUninstall(uninstallWorkflow, target).Add(RegisterDeploy(deployWorkflow, packageDirectory, target));
        }

        private static void Run(string stage, IEnumerable<Program> programs, IDeploymentTarget target)
        {
            Log.Info($"Running {stage} programs.");
            // The target's own VariableExpander is passed along with the programs.
            target.Run(programs, target.VariableExpander);
        }
    }
}
