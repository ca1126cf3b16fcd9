/*
 * Supplies run authorisation for tokens that allow online running. It uses the package directory's
 * cloud usage store, read afresh on each call, and passes the LicenseService through.
 */
namespace Fennetia.Container.Core.Licensing.Run
{
	public class OnlineAuthServiceFactory : IRunAccessTokenAuthServiceFactory
	{
		private readonly IPackageDirectory _packageDirectory;

		public OnlineAuthServiceFactory(IPackageDirectory packageDirectory)
		{
			_packageDirectory = packageDirectory;
		}

		public IRunAuthorisationService RunAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
		{
			return new RunAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
				_packageDirectory.CloudLicensingUsageStore, service);
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return accessToken.CanRunOnline();
		}
	}
}
