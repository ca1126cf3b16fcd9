/*
 * Requests a deploy access token from the licensing API for one registered package of a customer
 * of a partner. It sends an authenticated POST and blocks until the reply arrives. On success the
 * token is the raw response body; any other status throws a LicenseApiException carrying the
 * status code and body.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.DeployAccessToken;

namespace Fennetia.Package.Management.AccessTokens
{
    public class DeployAccessTokensRepository : IDeployAccessTokensRepository
    {
        /// <summary>
        /// Static, so one client is shared by every instance of this repository for the life of the
        /// process.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _requestUri;

        public DeployAccessTokensRepository(string requestUri)
        {
            _requestUri = requestUri;
        }

        public string Create(string accessToken, string partnerId, string customerId, string registeredPackageId)
        {
            var request = HttpRequestBuilder
                .PostRequest(DeployAccessTokensUri(partnerId, customerId, registeredPackageId))
                .WithAuthentication(accessToken)
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not generate a deploy access token.");
            }

            // The body string is returned as is, with no JSON parsing.
            return response.Content.ReadAsStringAsync().Result;
        }

        private Uri DeployAccessTokensUri(string partnerId, string customerId, string containerId)
        {
            return new Uri(_requestUri + "/Partners/" + partnerId + "/Customers/" + customerId + "/RegisteredContainers/" +
                           containerId + "/DeployAccessTokens");
        }
    }
}
