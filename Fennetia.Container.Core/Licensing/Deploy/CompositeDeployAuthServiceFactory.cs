/*
 * Combines two deploy factories in a fixed priority. The first is asked before the second, and
 * whichever reports CanHandle first builds the service.
 */
using System;

namespace Fennetia.Container.Core.Licensing.Deploy
{
	public class CompositeDeployAuthServiceFactory : IDeployAccessTokenAuthServiceFactory
	{
		private readonly IDeployAccessTokenAuthServiceFactory _one;
		private readonly IDeployAccessTokenAuthServiceFactory _two;

		public CompositeDeployAuthServiceFactory(IDeployAccessTokenAuthServiceFactory one,
			IDeployAccessTokenAuthServiceFactory two)
		{
			_one = one;
			_two = two;
		}

		public IDeployAuthorisationService DeployAuthorisationService(
			PackageId id, PackageHashFunc hashFunc, JwtToken accessToken)
		{
			if (_one.CanHandle(accessToken))
			{
				return _one.DeployAuthorisationService(id, hashFunc, accessToken);
			}
			if (_two.CanHandle(accessToken))
			{
				return _two.DeployAuthorisationService(id, hashFunc, accessToken);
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
