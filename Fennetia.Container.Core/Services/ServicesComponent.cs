/*
 * Installs, removes and checks the Windows services listed in a package's services file. Configure
 * must run first: it finds the file, and the deploy and uninstall registrations add no handlers
 * when no file was found. RegisterUpdate always adds Remove, and RegisterRun always adds its
 * handler. The handlers validate the file and check that no service is already installed, deploy
 * and start the services, remove services and the package keys of non-virtual accounts, or log
 * listed services that are not running. Services are parsed from the file once and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Fennetia.Container.Core;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Licensing;
using Fclp.Internals.Extensions;
using log4net;
using log4net.Util;
using Environment = System.Environment;

namespace Fennetia.Container.Core.Services
{
    public class ServicesComponent : PackageComponent
    {
        private static readonly ILog Log = LogManager.GetLogger("ServicesComponent");
        private ServicesFile _servicesFile;
        private List<Service> _services;
        private IPackageFile _servicePackageFile;

        /// <summary>
        /// Builds the list on first access and caches it; with no services file it caches an empty
        /// list. Reading Services before Configure caches that empty list, and a later Configure
        /// does not replace it.
        /// </summary>
        private IEnumerable<Service> Services => _services = _services ?? _servicesFile?.Services().ToList() ?? new List<Service>();

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            // Only top-level files tagged DeployConfig are searched. No file leaves the component
            // unconfigured. Two or more files fail with every path listed and the services-script
            // error code.
            var serviceFiles = packageDirectory.RegisterFiles(ServicesFile.Name, new[] { PackageTag.DeployConfig }, System.IO.SearchOption.TopDirectoryOnly).ToList();
            if (!serviceFiles.Any())
            {
                return ValidationResult.Success;
            }

            if (serviceFiles.Count > 1)
            {
                return ValidationResult.Failure("Found more than one service file:" + Environment.NewLine + string.Join(Environment.NewLine, serviceFiles.Select(sf => sf.FilePath())), Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ServicesScript]);
            }

            _servicePackageFile = serviceFiles.Single();
            _servicesFile = new ServicesFile(_servicePackageFile.FilePath());

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_servicesFile == null)
            {
                return ValidationResult.Success;
            }

            // Validate runs during the validation phase and Deploy during execution.
            deployWorkflow.OnValidationStarted += Validate;
            deployWorkflow.OnExecuteStarted += Deploy;

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            if (_servicesFile == null)
            {
                return ValidationResult.Success;
            }

            uninstallWorkflow.OnExecuteStarted += Remove;

            return ValidationResult.Success;
        }

        /// <summary>
        /// Remove is added to the uninstall workflow whether or not the new package has a services
        /// file, so the target's existing services are removed either way. The new file is
        /// validated in the uninstall workflow and deployed in the deploy workflow.
        /// </summary>
        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            if (_servicesFile == null)
            {
                uninstallWorkflow.OnExecuteStarted += Remove;

                return ValidationResult.Success;
            }

            uninstallWorkflow.OnExecuteStarted += Remove;
            uninstallWorkflow.OnValidationStarted += ValidateUpdate;

            deployWorkflow.OnExecuteStarted += Deploy;

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, IVariableExpander expander, IDeploymentTarget deploymentTarget)
        {
            // Added even without a services file; LogIfNotRunning returns at once when Services is
            // empty.
            runWorkflow.OnValidationStarted += (s, e) => LogIfNotRunning(runConditions);

            return ValidationResult.Success;
        }

        private void ValidateUpdate(object sender, ValidationEventArgs e)
        {
            if (_servicesFile == null)
            {
                return;
            }

            Log.Info("Validating services file");
            var validationResult = _servicesFile.Validate();
            e.Add(validationResult);

            if (!validationResult.IsValid)
            {
                return;
            }

            // Services matching the target's current services are left out, since this update
            // removes those first. Any other listed service that is already installed is a
            // conflict.
            var serviceConflicts = Services
                .Except(e.DeploymentTarget.Services)
                .Where(s => s.IsInstalled).ToList();

            if (serviceConflicts.Any())
            {
                e.Add(ValidationResult.Failure("Unable to deploy as the following services are already in use as either a service name or a service display name: " + string.Join(",", serviceConflicts)));
            }
        }

        private void Validate(object sender, ValidationEventArgs e)
        {
            if (_servicesFile == null)
            {
                return;
            }

            Log.Info("Validating services file");
            var validationResult = _servicesFile.Validate();
            e.Add(validationResult);

            // The conflict check is skipped for an invalid file, so Services is not built from it.
            if (!validationResult.IsValid)
            {
                return;
            }

            // A fresh deploy allows no listed service to be installed already.
            var serviceConflicts = Services.Where(s => s.IsInstalled).ToList();
            if (serviceConflicts.Any())
            {
                e.Add(ValidationResult.Failure("Unable to deploy as the following services are already in use as either a service name or a service display name: " + string.Join(",", serviceConflicts)));
            }
        }

        private void Remove(object sender, DeploymentEventArgs e)
        {
            if (!e.DeploymentTarget.Services.Any())
            {
                Log.Info("No services found to uninstall");
                return;
            }

            // Services are not removed in a user-scope deployment; the method only logs.
            if (e.DeploymentTarget.DeployScope.IsUser)
            {
                Log.Info("Services have been found but can not be uninstalled in user deployment.");
                return;
            }

            Log.Info("Starting to uninstall services.");

            e.DeploymentTarget.Remove(e.DeploymentTarget.Services);

            // One package key is removed for each distinct non-virtual username. For example,
            // three services running under two accounts remove two keys.
            var nonVirtualServiceAccounts = e.DeploymentTarget.Services
                .Where(s => !s.IsVirtualServiceAccount)
                .GroupBy(s => s.Username)
                .Select(usernameGroup => usernameGroup.Key);

            foreach (var username in nonVirtualServiceAccounts)
            {
                var sid = Sid.FromUsername(username);
                Log.Info($"Removing package key for '{username}' with SID '{sid}'.");
                e.DeploymentTarget.RemovePackageKeyFor(sid);
            }

            Log.Info("Finished uninstalling services.");
        }

        private void Deploy(object sender, DeploymentEventArgs e)
        {
            // The services file is copied before the early returns, so it reaches the target even
            // with no services or in user scope.
            e.DeploymentTarget.Copy(_servicePackageFile);

            if (!Services.Any())
            {
                Log.Info("No services found to install");
                return;
            }

            if (e.DeploymentTarget.DeployScope.IsUser)
            {
                Log.Info("Services have been found but can not be installed in user deployment.");
                return;
            }

            Log.Info("Starting service installation.");

            e.DeploymentTarget.Deploy(Services);

            // Services are started only after all of them have been deployed.
            Services.ForEach(s => s.Start());

            Log.Info("Finished service installation.");
        }

        private void LogIfNotRunning(string[] runConditions)
        {
            // Nothing is logged without services or run conditions.
            if (!Services.Any() || !runConditions.Any())
            {
                return;
            }

            var runLogFilename = GlobalContext.Properties["RunLogFileName"] + ".txt";
            var command = string.Join(",", runConditions);

            // The conditions joined by commas must appear literally in the run log file name,
            // ignoring case, because Regex.Escape turns the text into a plain match. For example,
            // ["startup","login"] gives "startup,login", which matches a log named
            // "Run-Startup,Login.txt".
            if (!Regex.IsMatch(runLogFilename, Regex.Escape(command), RegexOptions.IgnoreCase))
            {
                return;
            }

            var servicesProcessed = new List<Service>();
            foreach (var runCondition in runConditions)
            {
                foreach (var service in Services.Where(s => s.HasRunConditions(runCondition)))
                {
                    // A service that matches several conditions is logged once.
                    if (!servicesProcessed.Contains(service))
                    {
                        service.LogIfNotRunning();
                    }

                    servicesProcessed.Add(service);
                }
            }
        }
    }
}
