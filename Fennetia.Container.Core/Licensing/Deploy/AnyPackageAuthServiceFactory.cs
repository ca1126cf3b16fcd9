/*
 * Builds deploy authorisation for tokens that report IsAnyPackageToken. It pairs a licence read
 * straight from the access token with a NullUsageStore rather than a file or cloud usage store.
 */
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Deploy
{
	public class AnyPackageAuthServiceFactory : IDeployAccessTokenAuthServiceFactory
	{
		public IDeployAuthorisationService DeployAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
		{
			return new DeployAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
				new NullUsageStore());
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return accessToken.IsAnyPackageToken();
		}
	}
}
