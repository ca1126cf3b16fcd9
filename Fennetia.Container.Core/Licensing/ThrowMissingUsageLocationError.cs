/*
 * Last factory in the deploy and run chains before a usage location is set. CanHandle accepts any
 * token, and both methods throw ArgumentException asking for a usage location. The
 * InvalidLicenceException handlers around EnableDeployLicensing do not catch it.
 */
namespace Fennetia.Container.Core.Licensing
{
    using System;
    using Run;
    using Deploy;

    internal class ThrowMissingUsageLocationError : IDeployAccessTokenAuthServiceFactory, IRunAccessTokenAuthServiceFactory
    {
        public IDeployAuthorisationService DeployAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
        {
            throw new ArgumentException("Usage location must be provided");
        }

        public IRunAuthorisationService RunAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
        {   
            throw new ArgumentException("Usage location must be provided");
        }

        public bool CanHandle(JwtToken accessToken)
        {
            return true;
        }
    }
}
