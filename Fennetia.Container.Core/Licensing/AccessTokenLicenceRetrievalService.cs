namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// Returns the appropriate ILicence for the provided access token.
    /// </summary>
    public class AccessTokenLicenceRetrievalService : ILicenceRetrievalService
    {
        private readonly JwtToken _accessToken;

        /// <param name="accessToken">JWT access token to extract the licence from.</param>
        public AccessTokenLicenceRetrievalService(JwtToken accessToken)
        {
            _accessToken = accessToken;
        }

        /// <summary>
        /// Extracts the licence from the deployment token.
        /// </summary>
        /// <param name="scope">Unused.</param>
        /// <returns>Extracted ILicence.</returns>
        public ILicence Licence(DeploymentScope scope)
        {
            // A null token gives AlwaysValidLicence, so no signature, issuer or scope check is
            // made.
            if (_accessToken == null) return new AlwaysValidLicence();

            // Signature and issuer are checked before the token's type decides which licence to
            // build.
            if (!_accessToken.ValidateSignature()) throw new InvalidLicenceException("The provided token has an invalid signature.");
            if (!_accessToken.IsFennetiaToken()) throw new InvalidLicenceException("The provided token has not been issued by Fennetia.");

            if (_accessToken.IsTestingPackageToken() || _accessToken.IsAnyPackageToken()) return AnyLicence.AnyContainerToken(_accessToken);

            // User-and-machine is tested before machine-only, so a token bound to both gets the
            // stricter licence. Tokens bound to neither become package-specific.
            if (_accessToken.IsForUserAndMachine()) return SpecificLicence.MachineUserAndContainerSpecificLicence(_accessToken);
            if (_accessToken.IsForMachine()) return SpecificLicence.MachineAndContainerSpecificLicence(_accessToken);
            if (!_accessToken.IsForUser()) return SpecificLicence.PackageSpecificLicence(_accessToken);
            return SpecificLicence.UserAndPackageSpecificLicence(_accessToken);
        }
    }
}
