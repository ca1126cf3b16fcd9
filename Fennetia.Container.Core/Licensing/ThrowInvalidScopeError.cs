/*
 * Last factory in the deploy and run chains once a usage location is set. CanHandle accepts any
 * token, and both factory methods throw InvalidLicenceException, so any token that reaches it is
 * rejected.
 */
namespace Fennetia.Container.Core.Licensing
{
    using Run;
    using Deploy;

    internal class ThrowInvalidScopeError : IDeployAccessTokenAuthServiceFactory, IRunAccessTokenAuthServiceFactory
    {
        public IDeployAuthorisationService DeployAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
        {
            throw new InvalidLicenceException("The provided licence does not allow deployment.");
        }

        public IRunAuthorisationService RunAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
        {
            throw new InvalidLicenceException("The provided licence does not allow running.");
        }

        public bool CanHandle(JwtToken accessToken)
        {
            return true;
        }
    }
}
