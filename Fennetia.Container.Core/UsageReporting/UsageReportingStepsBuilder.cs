/*
 * Collects usage locations and usage tokens from three sources, what the caller specified, what
 * the source package carries and what an existing deployment has, and Result turns them into one
 * UsageReportingSteps. The With methods only record values, except that the two location setters
 * also merge into a single _usageLocation used by the licensing branch. Result checks the source
 * package's licensing state first; only unlicensed packages fall through to the precedence of
 * specified, source and existing settings.
 */
using System;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Steps;
using Fennetia.Container.Core.Steps.Validation;

namespace Fennetia.Container.Core.UsageReporting
{
    public class UsageReportingStepsBuilder
    {
        private readonly IPackageDirectory _sourcePackageDirectory;
        private string _usageLocation;
        private UsageTokenInfo _specifiedUsageTokenInfo;
        private UsageTokenInfo _existingUsageTokenInfo;
        private UsageTokenInfo _sourceUsageTokenInfo;
        private string _specifiedUsageLocation;
        private string _existingUsageLocation;

        public UsageReportingStepsBuilder(IPackageDirectory sourcePackageDirectory)
        {
            _sourcePackageDirectory = sourcePackageDirectory;
        }

        public UsageReportingStepsBuilder WithSpecifiedUsageLocation(string specifiedUsageLocation)
        {
            _specifiedUsageLocation = specifiedUsageLocation;
            if (!String.IsNullOrEmpty(specifiedUsageLocation))
            {
                _usageLocation = specifiedUsageLocation;
            }

            return this; 
        }

        public UsageReportingStepsBuilder WithExistingUsageLocation(string existingUsageLocation)
        {
            _existingUsageLocation = existingUsageLocation;
            _usageLocation = _usageLocation ?? existingUsageLocation;

            return this; 
        }

        public UsageReportingStepsBuilder WithSpecifiedUsageToken(UsageToken specifiedUsageToken, string filename)
        {
            _specifiedUsageTokenInfo = new UsageTokenInfo(specifiedUsageToken, filename);
            return this;
        }

        public UsageReportingStepsBuilder WithSourceUsageToken(UsageToken sourceUsageToken, string filename)
        {
            _sourceUsageTokenInfo = new UsageTokenInfo(sourceUsageToken, filename);
            return this; 
        }

        public UsageReportingStepsBuilder WithExistingUsageToken(UsageToken existingUsageToken, string filename)
        {
            _existingUsageTokenInfo = new UsageTokenInfo(existingUsageToken, filename);
            return this; 
        }

        public UsageReportingSteps Result()
        {
            // With licensing on, a refresh token file means no usage steps at all.
            if (_sourcePackageDirectory.IsLicensingEnabled)
            {
                if (_sourcePackageDirectory.HasDeployRefreshTokenFile)
                {
                    return UsageReportingSteps.Empty;
                }

                // Only an access token for which IsAnyPackageToken and CanDeployOnline are both
                // false goes further; if it can deploy offline a merged usage location is
                // required, otherwise no steps are returned.
                if (_sourcePackageDirectory.HasDeployAccessTokenFile && !_sourcePackageDirectory.DeployAccessToken().IsAnyPackageToken() && !_sourcePackageDirectory.DeployAccessToken().CanDeployOnline())
                {
                    if (_sourcePackageDirectory.DeployAccessToken().CanDeployOffline())
                    {
                        if (String.IsNullOrEmpty(_usageLocation)) throw new UsageReportingException("You must specify a usage location to deploy offline.");
                        return UsageReportingSteps.ConfigureOffline(_usageLocation);
                    }
                }

                return UsageReportingSteps.Empty;
            }

            // Without licensing the first match wins in this order: specified location, specified
            // token, source token, existing location, existing token; with none of them set,
            // Result throws UsageReportingException.
            if (!String.IsNullOrEmpty(_specifiedUsageLocation))
            {
                return UsageReportingSteps.Offline(_specifiedUsageLocation);
            }

            if (_specifiedUsageTokenInfo != null)
            {
                return UsageReportingSteps.Online(_specifiedUsageTokenInfo.UsageToken, _specifiedUsageTokenInfo.Filename);
            }

            if (_sourceUsageTokenInfo != null)
            {
                return UsageReportingSteps.Online(_sourceUsageTokenInfo.UsageToken, _sourceUsageTokenInfo.Filename);
            }

            if (!String.IsNullOrEmpty(_existingUsageLocation))
            {
                return UsageReportingSteps.Offline(_existingUsageLocation);
            }

            if (_existingUsageTokenInfo != null)
            {
                return UsageReportingSteps.Online(_existingUsageTokenInfo.UsageToken, _existingUsageTokenInfo.Filename);
            }

            throw new UsageReportingException("No usage reporting could be configured. Please provide a usage token or an offline usage reporting location.");
        }

        /// <summary>
        /// Pairs a usage token with the file name it is written under.
        /// </summary>
        private class UsageTokenInfo
        {
            public string Filename { get; }
            public UsageToken UsageToken { get; }

            public UsageTokenInfo(UsageToken usageToken, string filename)
            {
                UsageToken = usageToken;
                Filename = filename;
            }
        }
    }

    /// <summary>
    /// Deployment step that hands the token and its file name to the deployment target's Add when
    /// executed.
    /// </summary>
    class WriteProtectedUsageTokenFile : IPackageStep
    {
        public void Execute(IDeploymentTarget deploymentTarget)
        {
            deploymentTarget.Add(_usageToken, _usageTokenName);
        }

        private readonly UsageToken _usageToken;
        private readonly string _usageTokenName;

        public WriteProtectedUsageTokenFile(UsageToken usageToken, string usageTokenName)
        {
            _usageToken = usageToken;
            _usageTokenName = usageTokenName;
        }
    }
}
