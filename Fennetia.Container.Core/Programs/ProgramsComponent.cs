/*
 * Package component for the programs file. It finds the single programs file at the top of the
 * package, validates it, copies it during deploy and update, and at run time launches the programs
 * selected by the run conditions. Configure must succeed first, since every register method skips
 * its wiring when no file was stored. On run, the execute-started handler sets UsageId and
 * RootHive in this process's environment, and the execute-finished handler picks the programs and
 * hands them to the deployment target to run.
 */
using System;
using System.Linq;

namespace Fennetia.Container.Core.Programs
{
    using ContainerVariables;
    using DeploymentScript;
    using Exceptions;
    using IO = System.IO;

    public class ProgramsComponent : PackageComponent
    {
        private ProgramsFile _programsFile;
        private IPackageFile _programsPackageFile;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(nameof(ProgramsComponent));
        
        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // Tagged as both deploy and run configuration, and searched only at the top level of
            // the package.
            var foundFiles = packageDirectory.RegisterFiles(ProgramsFile.Name, new []{PackageTag.DeployConfig, PackageTag.RunConfig}, IO.SearchOption.TopDirectoryOnly).ToList();   
            if (!foundFiles.Any())
            {
                return ValidationResult.Failure($"No Programs file found matching {ProgramsFile.Name}" +
                                         " in the Package",
                    Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Programs]);
            }
            // Duplicate matches fail with every path listed, one per line.
            if (foundFiles.Count > 1)
            {
                return ValidationResult.Failure(
                    $"Found more than one programs file:{Environment.NewLine}{string.Join(Environment.NewLine, foundFiles.Select(sf => sf.FilePath()))}",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Programs]);
            }

            _programsPackageFile = foundFiles.Single();
            _programsFile = new ProgramsFile(_programsPackageFile.FilePath());
            
            return ValidationResult.Success;
        }
        
        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_programsFile == null)
            {
                return ValidationResult.Success;
            }
            deployWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += CopyFile;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_programsFile == null)
            {
                return ValidationResult.Success;
            }
            // As with deploy, the file is copied during the deploy workflow, but on update it is
            // validated in the uninstall workflow's validation phase.
            uninstallWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += CopyFile;
            return ValidationResult.Success;
        }
        
        public override ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, IVariableExpander expander, IDeploymentTarget deploymentTarget)
        {
            if (_programsFile == null)
            {
                return ValidationResult.Success;
            }
            runWorkflow.OnExecuteStarted += SetProcessEnvironmentVariables;
            // The lambda captures runConditions and expander for later use. It runs at
            // execute-finished, after the execute-started step has set the environment variables.
            runWorkflow.OnExecuteFinished += (o, args) => RunProgram(args, runConditions, expander);

            return ValidationResult.Success;
        }

        private void Validate(object sender, ValidationEventArgs e)
        {
            Log.Info($"Validating programs file");
            e.Add(_programsFile.Validate());
        }
        
        private void CopyFile(object sender, DeploymentEventArgs e)
        {
            e.DeploymentTarget.Copy(_programsPackageFile);
        }
        
        private void SetProcessEnvironmentVariables(object sender, DeploymentEventArgs e)
        {
            // A new GUID on each run gives every run a distinct UsageId, replacing any earlier
            // value in this process.
            var usageId = Guid.NewGuid().ToString();
            Log.Debug($"Setting process environment variable 'UsageId' to '{usageId}'");
            Environment.SetEnvironmentVariable("UsageId", usageId);
            
            // SetEnvironmentVariable without a target changes only this process's environment,
            // which processes it starts afterwards inherit by default.
            var rootHive = e.DeploymentTarget.RootHive().AsString();
            Log.Debug($"Setting process environment variable 'RootHive' to '{rootHive}'");
            Environment.SetEnvironmentVariable("RootHive", rootHive);
        }

        private void RunProgram(DeploymentEventArgs e, string[] runConditions, IVariableExpander expander)
        {
            Log.Debug($"Finding programs to run with RunConditions {string.Join(",", runConditions)}");
            // ProgramsToRun selects programs by the run conditions; Cast is lazy, so each program
            // is converted to IRunnable only as the target enumerates the sequence.
            var programs = _programsFile.Programs().ProgramsToRun(runConditions);
            e.DeploymentTarget.Run(programs.Cast<IRunnable>(), expander);
        }
    }
}
