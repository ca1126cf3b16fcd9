/*
 * Serves as the default deploy and run authorisation that LicenseService starts with. Both
 * authorisation checks return ValidationResult.Success and both report methods do nothing, so no
 * deployment or run is refused or recorded until licensing is enabled.
 */
using Fennetia.Container.Core.Licensing.Deploy;
using Fennetia.Container.Core.Licensing.Run;

namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// Always valid implementation of authorisation service.  Defers to nothing and always returns positively
    /// </summary>
    public class AlwaysEnabledAuthorisationService : IAuthorisationService, IDeployAuthorisationService, IRunAuthorisationService
    {
        public ValidationResult IsDeployAuthorised(DeploymentScope deployType)
        {
            return ValidationResult.Success;
        }

        /// <summary>
        /// Empty on purpose: reporting a deployment through this service has no effect.
        /// </summary>
        public void ReportDeployment(DeploymentScope scope)
        {
        }

        public ValidationResult IsRunAuthorised(DeploymentScope scope)
        {
            return ValidationResult.Success;
        }

        public void ReportRun(DeploymentScope scope)
        {
        }
    }
}
