/*
 * Bundles the three step lists a usage reporting mode contributes: validation steps, deployment
 * steps and post-deployment steps. The constructor is private, so instances come only from Empty
 * for no reporting, Online for a usage token, and Offline or ConfigureOffline for a usage
 * location, and nothing here changes the lists after construction.
 */
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Steps;
using Fennetia.Container.Core.Steps.Validation;
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.UsageReporting
{
    public class UsageReportingSteps
    {
        /// <summary>
        /// Shared instance with no steps in any list; every caller asking for no reporting gets
        /// this same object.
        /// </summary>
        internal static readonly UsageReportingSteps Empty = new UsageReportingSteps(new List<IValidationStep>(), new List<IPackageStep>(), new List<IPackageStep>());
        private readonly IEnumerable<IValidationStep> _validationSteps;
        private readonly IEnumerable<IPackageStep> _deploymentSteps;
        private readonly IEnumerable<IPackageStep> _postDeploymentSteps;

        private UsageReportingSteps(IEnumerable<IValidationStep> validationSteps, IEnumerable<IPackageStep> deploymentSteps, IEnumerable<IPackageStep> postDeploymentSteps)
        {
            _validationSteps = validationSteps;
            _deploymentSteps = deploymentSteps;
            _postDeploymentSteps = postDeploymentSteps;
        }

        internal static UsageReportingSteps Online(UsageToken usageToken, string tokenFileName)
        {
            // Online validates the token and the TLS version, then removes existing usage before
            // writing the token file under tokenFileName; it adds nothing after deployment.
            return new UsageReportingSteps(
                new List<IValidationStep>
                {
                    new AssertUsageTokenValid(usageToken),
                    new AssertTlsVersionIsValid()
                }, new List<IPackageStep>
                {
                    new RemoveExistingUsage(),
                    new WriteProtectedUsageTokenFile(usageToken, tokenFileName)
                }, Enumerable.Empty<IPackageStep>());
        }

        internal static UsageReportingSteps Offline(string usageLocation)
        {
            // Offline differs from ConfigureOffline only by RecordDeploymentDone, which runs as a
            // post-deployment step.
            return new UsageReportingSteps(
                new List<IValidationStep>
                {
                    new AssertUsageLocationValid(usageLocation), 
                },
                new List<IPackageStep>
                {
                    new PersistUsageLocation(usageLocation)
                },
                new List<IPackageStep>
                {
                    new RecordDeploymentDone()
                });
        }

        /// <summary>
        /// The builder returns this only for licensed packages whose access token permits offline
        /// but not online deployment.
        /// </summary>
        internal static UsageReportingSteps ConfigureOffline(string usageLocation)
        {
            return new UsageReportingSteps(
                new List<IValidationStep>
                {
                    new AssertUsageLocationValid(usageLocation),
                },
                new List<IPackageStep>
                {
                    new PersistUsageLocation(usageLocation)
                }, 
                Enumerable.Empty<IPackageStep>());
        }

        /// <summary>
        /// The accessors hand out the stored sequences themselves, not copies.
        /// </summary>
        internal IEnumerable<IValidationStep> ValidationSteps()
        {
            return _validationSteps;
        }

        internal IEnumerable<IPackageStep> DeploymentSteps()
        {
            return _deploymentSteps;
        }

        internal IEnumerable<IPackageStep> PostDeploymentSteps()
        {
            return _postDeploymentSteps;
        }
    }
}
