/*
 * Chooses and holds the deploy and run authorisation services for one package and forwards every
 * check and report to them. Until EnableDeployLicensing or EnableRunLicensing runs, both are
 * allow-everything services. Services for access tokens come from factory chains built with Then:
 * an any-package factory, an online factory, and then a last factory whose CanHandle always
 * returns true and which throws. The chain is read when Enable*Licensing runs, so
 * SetUsageReportingLocation must be called first for its offline factory to take part.
 */
using System;
using log4net;
using Fennetia.Container.Core.Licensing.Deploy;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// Service providing license checking and reporting operations.
    /// </summary>
    public class LicenseService : IAuthorisationService , IDeployAuthorisationService , IRunAuthorisationService
    {
        /// <summary>
        /// PackageId of the package that is being licensed for.
        /// </summary>
        private readonly PackageId _packageId;

        private readonly IPackageDirectory _packageDirectory;

        /// <summary>
        /// The Current chains are rebuilt from the Base chains, which never change. Each call to
        /// SetUsageReportingLocation therefore starts from the same prefix instead of appending to
        /// the previous chain.
        /// </summary>
        private IDeployAccessTokenAuthServiceFactory CurrentDeployAccessTokenServiceFactory { get; set; }

        private IDeployAccessTokenAuthServiceFactory BaseDeployAccessTokenServiceFactory { get; }

        private IRunAccessTokenAuthServiceFactory BaseRunAccessTokenServiceFactory { get; }

        private IRunAccessTokenAuthServiceFactory CurrentRunAccessTokenServiceFactory { get; set; }

        /// <summary>
        /// Set in two ways: lazily by IsRunAuthorised from the package id and the first scope it
        /// sees, or by the OnRunTokenStoreLocationAdded event of a refresh-token retrieval service.
        /// </summary>
        internal RunTokenStore RunTokenStore { get; private set; }

        /// <summary>
        /// Run authentication service that will report authorisation status to the consumer.
        /// </summary>
        private IRunAuthorisationService _runAuthorisationService;

        /// <summary>
        /// Deploy authentication service that will report authorisation status to the consumer.
        /// </summary>
        private IDeployAuthorisationService _deployAuthorisationService;

        /// <summary>
        /// The current chains end in ThrowMissingUsageLocationError. Until a usage location is set,
        /// a token that reaches the end of a chain fails with ArgumentException rather than
        /// InvalidLicenceException.
        /// </summary>
        public LicenseService(IPackageDirectory packageDirectory)
        {
            _packageId = packageDirectory.PackageId;
            _packageDirectory = packageDirectory;

            BaseDeployAccessTokenServiceFactory = new AnyPackageAuthServiceFactory().Then(new Deploy.OnlineAuthServiceFactory(_packageDirectory));
            BaseRunAccessTokenServiceFactory = new AnyPackageRunAuthServiceFactory().Then(new Run.OnlineAuthServiceFactory(_packageDirectory));

            _runAuthorisationService = new AlwaysEnabledAuthorisationService();
            _deployAuthorisationService = new AlwaysEnabledAuthorisationService();
            CurrentRunAccessTokenServiceFactory = BaseRunAccessTokenServiceFactory.Then(new ThrowMissingUsageLocationError());
            CurrentDeployAccessTokenServiceFactory = BaseDeployAccessTokenServiceFactory.Then(new ThrowMissingUsageLocationError());
        }

        /// <summary>
        /// Sets up run license checking using the tokens that are available.
        /// </summary>
        public void EnableRunLicensing()
        {
            // Sources are checked in a fixed order: roaming store, local store, common store, the
            // package's deploy access token file, then its deploy refresh token file. The first
            // one present is used. If none is present, InvalidLicenceException is thrown.
            var roamingTokenStore = RunTokenStore.Roaming;
            var localTokenStore = RunTokenStore.Local;
            var commonTokenStore = RunTokenStore.Common;

            //The order of checking needs to consistent across all licensing classes that check for tokens. Don't miss any out!
            if (roamingTokenStore.HasToken(_packageId)) 
            { 
                JwtToken token = roamingTokenStore.AccessToken(_packageId);
                _runAuthorisationService = CurrentRunAccessTokenServiceFactory.RunAuthorisationService(_packageId, _packageDirectory.HashFunc, token, this);
            }
            else if (localTokenStore.HasToken(_packageId))
            {
                JwtToken token = localTokenStore.AccessToken(_packageId);
                _runAuthorisationService = CurrentRunAccessTokenServiceFactory.RunAuthorisationService(_packageId, _packageDirectory.HashFunc, token, this);
            }
            else if (commonTokenStore.HasToken(_packageId))
            {
                JwtToken token = commonTokenStore.AccessToken(_packageId);
                _runAuthorisationService = CurrentRunAccessTokenServiceFactory.RunAuthorisationService(_packageId, _packageDirectory.HashFunc, token, this);
            }
            else if (_packageDirectory.HasDeployAccessTokenFile)
            {
                // Token files are validated only on the two file branches. A token found in one of
                // the run token stores is used without this check.
                _packageDirectory.ValidateTokenFiles();
                JwtToken accessToken = _packageDirectory.DeployAccessToken();
                _runAuthorisationService = CurrentRunAccessTokenServiceFactory.RunAuthorisationService(_packageId, _packageDirectory.HashFunc, accessToken, this);
            }
            else if (_packageDirectory.HasDeployRefreshTokenFile)
            {
                _packageDirectory.ValidateTokenFiles();
                var refreshRunLicenceRetrievalService = _packageDirectory.RefreshRunLicenceRetrievalService();
                // Takes the store location reported by the refresh service, so later
                // IsRunAuthorised calls use it instead of deriving one from the scope.
                refreshRunLicenceRetrievalService.OnRunTokenStoreLocationAdded += (s, e) => RunTokenStore = e.RunTokenStore;
                // Run checks built from a refresh token use NullUsageStore instead of a real usage
                // store.
                _runAuthorisationService = new RunAuthorisationService(
                    refreshRunLicenceRetrievalService
                    , _packageId
                    , _packageDirectory.HashFunc
                    , new NullUsageStore()
                    , this
                );
            }
            else
            {
                throw new InvalidLicenceException("Package has no license token files.");
            }

            // Whichever service was picked above, a package that also has a refresh token file
            // gets Refresh attached through WithFallback. A service built from a store or access
            // token can then be backed by a refresh-token service.
            if (_packageDirectory.HasDeployRefreshTokenFile)
            {
                _runAuthorisationService = _runAuthorisationService.WithFallback(Refresh);
            }
        }

        /// <summary>
        /// Builds a run authorisation service from the package's refresh token in the same way as
        /// the refresh branch of EnableRunLicensing, including the hook that updates RunTokenStore.
        /// </summary>
        private IRunAuthorisationService Refresh()
        {
            _packageDirectory.ValidateTokenFiles();
            var refreshRunLicenceRetrievalService = _packageDirectory.RefreshRunLicenceRetrievalService();
            refreshRunLicenceRetrievalService.OnRunTokenStoreLocationAdded += (s, e) => RunTokenStore = e.RunTokenStore;
            return new RunAuthorisationService(
                 refreshRunLicenceRetrievalService
                , _packageId
                , _packageDirectory.HashFunc
                , new NullUsageStore()
                ,
                this);
        }

        /// <summary>
        /// Sets up deploy license checking using the tokens that are available.
        /// </summary>
        public void EnableDeployLicensing()
        {
            // Validation runs before either branch, so invalid token files fail even when an
            // access token file exists. The access token file takes precedence over the refresh
            // token file.
            _packageDirectory.ValidateTokenFiles();

            if (_packageDirectory.HasDeployAccessTokenFile)
            {
                _deployAuthorisationService = CurrentDeployAccessTokenServiceFactory.DeployAuthorisationService(_packageId, _packageDirectory.HashFunc, _packageDirectory.DeployAccessToken());
                return;
            }

            if (_packageDirectory.HasDeployRefreshTokenFile)
            {
                // TLS is adjusted before the refresh-token service is created.
                SetSecureTlsVersion();
                _deployAuthorisationService = new DeployAuthorisationService(
                    _packageDirectory.RefreshDeployLicenceRetrievalService()
                    , _packageId
                    , _packageDirectory.HashFunc
                    , new NullUsageStore());
                return;
            }

            throw new InvalidLicenceException("Package has no license token files.");
        }

        private static void SetSecureTlsVersion()
        {
            // Returns early on versions above Windows 10, and on Windows 10 with runtime 4.6 or
            // later. The protocol is changed only below Windows 10, or on Windows 10 with an older
            // runtime.
            if (!OSVersion.IsLowerThanWindows10 && (!OSVersion.IsWindows10 || !RuntimeVersion.IsLowerThan46))
            {
                return;
            }

            try
            {
                // This assigns the value rather than adding a flag, so the process-wide setting
                // becomes TLS 1.2 alone.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            }
            catch (Exception e)
            {
                Log.Error("Failed to set TLS version to 1.2.", e);
                // The failure is rethrown as UsageReportingException. The InvalidLicenceException
                // handlers in LicensingComponent do not catch it.
                throw new UsageReportingException("Failed to set TLS version to 1.2.", e);
            }
        }

        /// <summary>
        /// Sets a location from which usage records can be uploaded on next deployment.
        /// </summary>
        public void SetUsageReportingLocation(string usageLocation)
        {
            Ensure.ArgumentNotNullOrWhitespace(usageLocation, "usageLocation");

            // Rebuilding from the base factories means a repeated call replaces the earlier
            // offline factory instead of stacking another one. A token reaching the end of a chain
            // now gets the invalid-scope InvalidLicenceException instead of the usage-location
            // ArgumentException.
            CurrentDeployAccessTokenServiceFactory = BaseDeployAccessTokenServiceFactory
                .Then(new OfflineAuthServiceFactory(usageLocation))
                .Then(new ThrowInvalidScopeError());

            CurrentRunAccessTokenServiceFactory = BaseRunAccessTokenServiceFactory
                .Then(new OfflineRunAuthServiceFactory(usageLocation))
                .Then(new ThrowInvalidScopeError());
        }

        public ValidationResult IsRunAuthorised(DeploymentScope scope)
        {
            // The first scope passed fixes the store. Later calls with a different scope keep the
            // store created first.
            if (RunTokenStore == null)
            {
                RunTokenStore = RunTokenStoreFactory.RunTokenStore(_packageId, scope);
            }

            return _runAuthorisationService.IsRunAuthorised(scope);
        }

        public void ReportRun(DeploymentScope scope)
        {
            _runAuthorisationService.ReportRun(scope);
        }

        public ValidationResult IsDeployAuthorised(DeploymentScope deployType)
        {
            return _deployAuthorisationService.IsDeployAuthorised(deployType);
        }

        public void ReportDeployment(DeploymentScope scope)
        {
            _deployAuthorisationService.ReportDeployment(scope);
        }

        private static readonly ILog Log = LogManager.GetLogger("LicenseService");
    }
}
