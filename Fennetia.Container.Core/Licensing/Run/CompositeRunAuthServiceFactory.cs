/*
 * Combines two run factories in a fixed priority. The first is asked before the second, and
 * whichever reports CanHandle first builds the service.
 */
using System;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class CompositeRunAuthServiceFactory : IRunAccessTokenAuthServiceFactory
	{
		private readonly IRunAccessTokenAuthServiceFactory _one;
		private readonly IRunAccessTokenAuthServiceFactory _two;

		public CompositeRunAuthServiceFactory(IRunAccessTokenAuthServiceFactory one, IRunAccessTokenAuthServiceFactory two)
		{
			_one = one;
			_two = two;
		}

		public IRunAuthorisationService RunAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service)
		{
			if (_one.CanHandle(accessToken))
			{
				return _one.RunAuthorisationService(id, hashFunc, accessToken, service);
			}
			if (_two.CanHandle(accessToken))
			{
				return _two.RunAuthorisationService(id, hashFunc, accessToken, service);
			}
			// Reached only when neither factory accepts the token. Callers are expected to check
			// CanHandle first, because this exception carries no message.
			throw new InvalidOperationException();
		}

		public bool CanHandle(JwtToken accessToken)
		{
			return _one.CanHandle(accessToken) || _two.CanHandle(accessToken);
		}
	}
}
