/*
 * Declares the licensing repositories that list partners and customers, register packages and
 * create deploy refresh and access tokens. It also declares the sign-in API and a verification
 * endpoint with GET and POST checks. Every call except sign-in and verification takes an access
 * token first.
 */
using Fennetia.Container.Core.Licensing.Customer;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Fennetia.Container.Core.Licensing.PackageRegistrationRequest;
using Fennetia.Container.Core.Licensing.Partner;

namespace Fennetia.Container.Core.Licensing
{
    // The licensing service's resources that the package management tool reads and creates.

    public interface IPartnerRepository
    {
        PartnerDto[] Partners(string accessToken);
    }

    public interface ICustomerRepository
    {
        /// <summary>
        /// Customers are listed per partner; the repositories below narrow further by customer and
        /// then by registered package.
        /// </summary>
        CustomerDto[] Customers(string accessToken, string partnerId);
    }

    public interface IRegisteredPackagesRepository
    {
        RegisteredPackageResponseDto Register(string accessToken, string partnerId, string customerId, PackageRegistrationRequestDto packageDto);
        /// <summary>
        /// Registration returns one response DTO, and listing returns an array of the same type for
        /// the partner and customer pair.
        /// </summary>
        RegisteredPackageResponseDto[] RegisteredPackages(string accessToken, string partnerId, string customerId);
    }

    public interface IDeployRefreshTokensRepository
    {
        /// <summary>
        /// One overload sends an explicit request DTO; the other creates the refresh token without
        /// one.
        /// </summary>
        DeployRefreshTokenResponseDto Create(string accessToken, string partnerId, string customerId, string registeredPackageId, DeployRefreshTokenRequestDto refreshTokenRequestDto);
        DeployRefreshTokenResponseDto Create(string accessToken, string partnerId, string customerId, string registeredPackageId);
    }

    public interface IDeployAccessTokensRepository
    {
        /// <summary>
        /// The deploy access token comes back as a plain string, not a DTO.
        /// </summary>
        string Create(string accessToken, string partnerId, string customerId, string registeredPackageId);
    }

    public interface IDeployAccessTestTokensRepository
    {
        /// <summary>
        /// Identified only by auth token and package id, without the partner, customer and
        /// registered-package path the other token repositories use.
        /// </summary>
        string Create(string authToken, string packageId);
    }

    /// <summary>
    /// Signs a user in and returns the access token for the scopes asked for.
    /// </summary>
    public interface IAuthorisationApi
    {
        string AccessToken(string username, string password, string scope, string containersAudience, string billingClientId);
    }
}

namespace Fennetia.Container.Core.Licensing.Ping
{
    public interface IVerificationRepository
    {
        /// <summary>
        /// Both verbs report their outcome as a ValidationResult.
        /// </summary>
        ValidationResult Get();
        ValidationResult Post();
    }
}
