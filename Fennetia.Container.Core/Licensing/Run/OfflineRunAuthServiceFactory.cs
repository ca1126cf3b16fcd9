/*
 * Supplies run authorisation for tokens that allow offline running. Usage is recorded in a
 * file-based store created from the configured location and the package id, and the LicenseService
 * is passed through.
 */
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class OfflineRunAuthServiceFactory : IRunAccessTokenAuthServiceFactory
	{
		private readonly string _usageLocation;

		/// <summary>
		/// The location is handed to FileLicensingUsageStore.Run together with the package id and
		/// is not checked here.
		/// </summary>
		public OfflineRunAuthServiceFactory(string usageLocation)
		{
			_usageLocation = usageLocation;
		}

		public IRunAuthorisationService RunAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
		{
			return new RunAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
				FileLicensingUsageStore.Run(_usageLocation, id), service);
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return accessToken.CanRunOffline();
		}
	}
}
