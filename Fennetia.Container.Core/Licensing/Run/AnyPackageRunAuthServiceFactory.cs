/*
 * Run-side counterpart for any-package tokens. It builds a RunAuthorisationService from the access
 * token alone, with a NullUsageStore and the given LicenseService.
 */
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class AnyPackageRunAuthServiceFactory : IRunAccessTokenAuthServiceFactory
	{
		public IRunAuthorisationService RunAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
		{
			return new RunAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
				new NullUsageStore(), service);
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return accessToken.IsAnyPackageToken();
		}
	}
}
