/*
 * Connects licensing to the package workflows. Configure creates the LicenseService and the
 * usage-reporting builder and records which token file the package ships. Register binds the
 * usage-location (-o) and token-file-location (-k) options, and their callbacks change that
 * service and builder, so Configure must run before the command line is parsed. During validation
 * the handlers choose a usage location, enable deploy and run licensing for licensed packages, and
 * add the authorisation results to the event. During execution they copy token files and run the
 * usage-reporting steps.
 */
using Fclp;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.Licensing.DeployAccessToken;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.UsageReporting;

namespace Fennetia.Container.Core.Licensing
{
    public class LicensingComponent : PackageComponent
    {
        private LicenseService _licenseService;
        private UsageReportingStepsBuilder _usageReportingStepsBuilder;
        private UsageReportingSteps _usageReportingSteps;
        private string _usageLocation;
        private string _tokenFileLocation;
        private DeployAccessTokenFile _accessTokenFile;
        private DeployRefreshTokenFile _refreshTokenFile;
        /// <summary>
        /// Copied from the package in Configure and checked only by RegisterRun. The deploy and
        /// update handlers read packageDirectory.IsLicensingEnabled directly.
        /// </summary>
        private bool _licensingEnabled;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            _licenseService = new LicenseService(packageDirectory);
            _usageReportingStepsBuilder = new UsageReportingStepsBuilder(packageDirectory);

            if (packageDirectory.IsLicensingEnabled)
            {
                _licensingEnabled = true;
                // Both name patterns are registered with the deploy, run and token tags, even
                // though at most one file is kept.
                var refreshFiles = packageDirectory.RegisterFiles(DeployRefreshTokenFile.NameConvention, new List<PackageTag>() {PackageTag.DeployConfig, PackageTag.RunConfig, PackageTag.Tokens}, SearchOption.TopDirectoryOnly).ToList();
                var accessFiles = packageDirectory.RegisterFiles(DeployAccessTokenFile.NameConvention, new List<PackageTag>() {PackageTag.DeployConfig, PackageTag.RunConfig, PackageTag.Tokens}, SearchOption.TopDirectoryOnly).ToList();

                // An access token file takes priority over a refresh token file. Zero or several
                // files of one kind leave that kind unused: two access files and one refresh file
                // keep only the refresh file.
                if (accessFiles.Count == 1)
                {
                    _accessTokenFile = new DeployAccessTokenFile(accessFiles.Single().FilePath());
                }
                else if (refreshFiles.Count == 1)
                {
                    _refreshTokenFile = new DeployRefreshTokenFile(refreshFiles.Single().FilePath());
                }
            }

            return ValidationResult.Success;

        }

        public override void Register(IFluentCommandLineParser commandLineParser)
        {
            commandLineParser.Setup<string>('o', "UsageLocation").Callback(SetUsageLocation).WithDescription(" - Usage location");
            commandLineParser.Setup<string>('k', "TokenFileLocation").Callback(SetTokenFileLocation).WithDescription(" - Token file location");
        }

        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // For a licensed package, an invalid licence becomes a -25 failure. ValidateDeploy
            // still runs afterwards and adds its own results.
            deployWorkflow.OnValidationStarted += (s, e) =>
            {
                Log.Info("Validating License");

                if (packageDirectory.IsLicensingEnabled)
                {
                    try
                    {
                        _licenseService.EnableDeployLicensing();
                        _licenseService.EnableRunLicensing();
                    }
                    catch (InvalidLicenceException ex)
                    {
                        e.Add(ValidationResult.Failure(ex.Message, -25));
                    }
                }
                else
                {
                    // Without licensing, the package must supply a usage token unless -k gave a
                    // token file. A failed usage-token check returns before ValidateDeploy.
                    if (string.IsNullOrEmpty(_tokenFileLocation))
                    {
                        if (!ConfigureWithSourceUsageToken(packageDirectory, _usageLocation, e))
                        {
                            return;
                        }
                    }
                }

                ValidateDeploy(e);
            };
            deployWorkflow.OnValidationFinished += ReportDeployment;

            // Handlers run in the order they are subscribed, so token files are copied before the
            // deployment steps run.
            deployWorkflow.OnExecuteStarted += CopyTokenFiles;
            deployWorkflow.OnExecuteStarted += Deploy;
            deployWorkflow.OnExecuteFinished += PostDeploy;

            return ValidationResult.Success;
        }

        /// <summary>
        /// Adds a -25 failure when there is more than one usage token file, or when there is none
        /// and no usage location. It then checks the whole result, so a failure added earlier to e
        /// also makes it return false. A single file is loaded and given to the builder as the
        /// source usage token.
        /// </summary>
        private bool ConfigureWithSourceUsageToken(IPackageDirectory packageDirectory, string usageLocation, ValidationEventArgs e)
        {
            var usageTokenFiles = packageDirectory.RegisterFiles(UsageTokenFile.NameConvention, new List<PackageTag>(), SearchOption.TopDirectoryOnly).ToList();

            if (usageTokenFiles.Count > 1)
            {
                e.Add(ValidationResult.Failure("Package has more than one usage token file.", -25));
            }

            if (!usageTokenFiles.Any() && string.IsNullOrEmpty(usageLocation))
            {
                e.Add(ValidationResult.Failure("Package has no usage token files.", -25));
            }

            if (!e.Result.IsValid)
            {
                return false;
            }

            if (usageTokenFiles.Any())
            {
                var usageTokenFile = UsageTokenFile.Load(usageTokenFiles.Single().FilePath());
                _usageReportingStepsBuilder.WithSourceUsageToken(usageTokenFile.UsageToken, usageTokenFile.FileName);
            }

            return true;
        }

        /// <summary>
        /// Copies whichever token file Configure kept. At most one of the two is set.
        /// </summary>
        private void CopyTokenFiles(object sender, DeploymentEventArgs e)
        {
            if (_accessTokenFile != null)
            {
                e.DeploymentTarget.Copy(_accessTokenFile);
            }

            if (_refreshTokenFile != null)
            {
                e.DeploymentTarget.Copy(_refreshTokenFile);
            }
        }

        /// <summary>
        /// Validation is attached to the uninstall workflow and execution to the deploy workflow.
        /// The target's existing usage location is reused before licensing is enabled. Unlike a
        /// fresh deploy, the usage token check runs here even when -k was given.
        /// </summary>
        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            uninstallWorkflow.OnValidationStarted += (s, e) =>
            {
                Log.Info("Validating License");
                // This runs before any licence check, so the old run token is removed even if
                // validation later fails.
                target.RemoveRunToken();
                var existingUsageLocation = target.UsageLocation();
                if (!string.IsNullOrWhiteSpace(existingUsageLocation))
                {
                    _licenseService.SetUsageReportingLocation(existingUsageLocation);
                    _usageReportingStepsBuilder = _usageReportingStepsBuilder.WithExistingUsageLocation(existingUsageLocation);
                }

                if (packageDirectory.IsLicensingEnabled)
                {
                    try
                    {
                        _licenseService.EnableDeployLicensing();
                        _licenseService.EnableRunLicensing();
                    }
                    catch (InvalidLicenceException ex)
                    {
                        e.Add(ValidationResult.Failure(ex.Message, -25));
                    }
                }
                else
                {
                    if (!ConfigureWithSourceUsageToken(packageDirectory, existingUsageLocation, e))
                    {
                        return;
                    }
                }

                ValidateDeploy(e);
            };
            uninstallWorkflow.OnValidationFinished += ReportDeployment;

            deployWorkflow.OnExecuteStarted += CopyTokenFiles;
            deployWorkflow.OnExecuteStarted += Deploy;
            deployWorkflow.OnExecuteFinished += PostDeploy;

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, IVariableExpander expander, IDeploymentTarget deploymentTarget)
        {
            // Licensing is re-enabled only if Configure found it enabled. Failures are added with
            // code -25.
            runWorkflow.OnValidationStarted += (s, e) =>
            {
                Log.Info("Validating License");
                var existingUsageLocation = deploymentTarget.UsageLocation();
                if (!string.IsNullOrWhiteSpace(existingUsageLocation))
                {
                    _licenseService.SetUsageReportingLocation(existingUsageLocation);
                    _usageReportingStepsBuilder = _usageReportingStepsBuilder.WithExistingUsageLocation(existingUsageLocation);
                }

                if (_licensingEnabled)
                {
                    try
                    {
                        _licenseService.EnableDeployLicensing();
                        _licenseService.EnableRunLicensing();
                    }
                    catch (InvalidLicenceException ex)
                    {
                        e.Add(ValidationResult.Failure(ex.Message, -25));
                    }
                }
            };
            // Subscribed after the setup lambda, so the usage location and licensing are in place
            // before IsRunAuthorised is called.
            runWorkflow.OnValidationStarted += ValidateRun;
            runWorkflow.OnValidationFinished += ReportRun;

            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            // Only records that an uninstall was attempted; no licence is checked.
            uninstallWorkflow.OnValidationFinished += RecordUninstallAttempted;
            return ValidationResult.Success;
        }

        private void RecordUninstallAttempted(object sender, ValidationEventArgs e)
        {
            e.DeploymentTarget.RecordUninstallAttempted();
        }

        private void PostDeploy(object sender, DeploymentEventArgs e)
        {
            // The first access through UsageReportingSteps builds and caches the steps.
            foreach (var step in UsageReportingSteps.PostDeploymentSteps())
            {
                step.Execute(e.DeploymentTarget);
            }
        }

        private void Deploy(object sender, DeploymentEventArgs e)
        {
            foreach (var step in UsageReportingSteps.DeploymentSteps())
            {
                step.Execute(e.DeploymentTarget);
            }
        }

        private void ReportDeployment(object sender, ValidationEventArgs e)
        {
            _licenseService.ReportDeployment(e.DeploymentTarget.DeployScope);
        }

        private void ReportRun(object sender, ValidationEventArgs e)
        {
            _licenseService.ReportRun(e.DeploymentTarget.DeployScope);
        }

        /// <summary>
        /// Giving both -k and -o is a -25 failure that skips every other check. Run authorisation
        /// is checked only if all results so far are valid. Every usage-reporting validation step
        /// is then executed, and their results are combined with Add, starting from Success.
        /// </summary>
        private void ValidateDeploy(ValidationEventArgs e)
        {
            if (!string.IsNullOrEmpty(_tokenFileLocation) && !string.IsNullOrEmpty(_usageLocation))
            {
                e.Add(ValidationResult.Failure("You cannot specify a token location and a usage location", -25));
                return;
            }

            e.Add(_licenseService.IsDeployAuthorised(e.DeploymentTarget.DeployScope));
            if(e.Result.IsValid)
                e.Add(_licenseService.IsRunAuthorised(e.DeploymentTarget.DeployScope));
            
            ValidationResult validationResult = UsageReportingSteps.ValidationSteps().Aggregate(ValidationResult.Success, (r, s) => r.Add(s.Execute(e.DeploymentTarget.DeployScope)));

            e.Add(validationResult);
        }

        private void ValidateRun(object sender, ValidationEventArgs e)
        {
            e.Add(_licenseService.IsRunAuthorised(e.DeploymentTarget.DeployScope));
        }

        /// <summary>
        /// Result() is called once and then cached. Later changes to the builder are not seen once
        /// Deploy, PostDeploy or ValidateDeploy has accessed this property.
        /// </summary>
        private UsageReportingSteps UsageReportingSteps => _usageReportingSteps ?? (_usageReportingSteps = _usageReportingStepsBuilder.Result());

        /// <summary>
        /// Blank values are ignored. Otherwise the usage token file at that path is loaded straight
        /// away and given to the builder as the specified usage token.
        /// </summary>
        private void SetTokenFileLocation(string tokenFileLocation)
        {
            if (string.IsNullOrWhiteSpace(tokenFileLocation))
                return;

            _tokenFileLocation = tokenFileLocation;

            var usageToken = UsageTokenFile.Load(tokenFileLocation);
            _usageReportingStepsBuilder.WithSpecifiedUsageToken(usageToken.UsageToken, usageToken.FileName);
        }

        /// <summary>
        /// Blank values are ignored. Otherwise the licence service switches to offline factories
        /// for this location and the builder is told to report usage there.
        /// </summary>
        private void SetUsageLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
                return;

            _usageLocation = location;
            _licenseService.SetUsageReportingLocation(location);
            _usageReportingStepsBuilder.WithSpecifiedUsageLocation(location);
        }

        private static readonly ILog Log = LogManager.GetLogger("LicensingComponent");
    }
}
