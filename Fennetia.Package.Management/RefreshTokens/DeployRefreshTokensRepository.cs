/*
 * Asks the licensing API to create a deploy refresh token for one registered package of a customer
 * of a partner. Both Create overloads POST to the same DeployRefreshTokens address with the access
 * token. One sends a JSON body built from a DeployRefreshTokenRequestDto; the other sends no body.
 * Both block on the shared static client, deserialize a DeployRefreshTokenResponseDto on success
 * and throw the same LicenseApiException otherwise.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Newtonsoft.Json;

namespace Fennetia.Package.Management.RefreshTokens
{
    public class DeployRefreshTokensRepository : IDeployRefreshTokensRepository
    {
        /// <summary>
        /// One client shared across all instances of this class.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _requestUri;

        public DeployRefreshTokensRepository(string requestUri)
        {
            _requestUri = requestUri;
        }

        public DeployRefreshTokenResponseDto Create(string accessToken, string partnerId, string customerId, string registeredPackageId,
            DeployRefreshTokenRequestDto refreshTokenRequestDto)
        {
            var request = HttpRequestBuilder
                .PostRequest(DeployRefreshTokensUri(partnerId, customerId, registeredPackageId))
                .WithAuthentication(accessToken)
                .WithContent(JsonConvert.SerializeObject(refreshTokenRequestDto))
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not generate a deploy refresh token.");
            }

            return JsonConvert.DeserializeObject<DeployRefreshTokenResponseDto>(response.Content.ReadAsStringAsync().Result);
        }

        public DeployRefreshTokenResponseDto Create(string accessToken, string partnerId, string customerId,
            string registeredPackageId)
        {
            // Same as the overload above but without a request body, so failures give the
            // identical message and cannot be told apart by it.
            var request = HttpRequestBuilder
                .PostRequest(DeployRefreshTokensUri(partnerId, customerId, registeredPackageId))
                .WithAuthentication(accessToken)
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not generate a deploy refresh token.");
            }

            return JsonConvert.DeserializeObject<DeployRefreshTokenResponseDto>(response.Content.ReadAsStringAsync().Result);
        }

        private Uri DeployRefreshTokensUri(string partnerId, string customerId, string packageId)
        {
            // For partner p, customer c and package r, the address ends in
            // /Partners/p/Customers/c/RegisteredContainers/r/DeployRefreshTokens.
            return new Uri(_requestUri + "/Partners/" + partnerId + "/Customers/" + customerId + "/RegisteredContainers/" + packageId + "/DeployRefreshTokens");
        }
    }
}
