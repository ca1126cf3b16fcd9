/*
 * Supplies deploy authorisation for tokens that allow online deployment. Usage is recorded in the
 * cloud usage store exposed by the package directory.
 */
namespace Fennetia.Container.Core.Licensing.Deploy
{
    public class OnlineAuthServiceFactory : IDeployAccessTokenAuthServiceFactory
    {
        
        private readonly IPackageDirectory _packageDirectory;

        public OnlineAuthServiceFactory(IPackageDirectory deprecatedPackageDirectory)
        {
            _packageDirectory = deprecatedPackageDirectory;
        }

        public IDeployAuthorisationService DeployAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
        {
            // The store property is read on every call, so the directory decides which store
            // instance each new service receives.
            return new DeployAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
                _packageDirectory.CloudLicensingUsageStore);
        }

        public bool CanHandle(JwtToken accessToken)
        {
            return accessToken.CanDeployOnline();
        }
    }
}
