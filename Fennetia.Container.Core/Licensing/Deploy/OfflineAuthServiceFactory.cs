/*
 * Supplies deploy authorisation for tokens that allow offline deployment. Usage is recorded in a
 * file-based store built from the configured location and the package id.
 */
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Deploy
{
	public class OfflineAuthServiceFactory : IDeployAccessTokenAuthServiceFactory
	{
		/// <summary>
		/// The location is handed to FileLicensingUsageStore.Deploy together with the package id
		/// and is not checked here.
		/// </summary>
		private readonly string _usageLocation;

		public OfflineAuthServiceFactory(string usageLocation)
		{
			_usageLocation = usageLocation;
		}

		public IDeployAuthorisationService DeployAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
		{
			return new DeployAuthorisationService(new AccessTokenLicenceRetrievalService(accessToken), id, hashFunc,
				FileLicensingUsageStore.Deploy(_usageLocation, id));
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return accessToken.CanDeployOffline();
		}
	}
}
