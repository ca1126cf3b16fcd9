/*
 * Registers packages for a customer of a partner and lists those already registered, both through
 * the licensing API's RegisteredContainers collection. Register POSTs the request DTO as JSON and
 * reads back one RegisteredPackageResponseDto. RegisteredPackages sends a GET to the same address
 * and reads back an array. Both send the access token, block on the shared static client and turn
 * a non-success status into a LicenseApiException with the status code and body.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.PackageRegistrationRequest;
using Newtonsoft.Json;

namespace Fennetia.Package.Management.Packages
{
    public class RegisteredPackagesRepository : IRegisteredPackagesRepository
    {
        /// <summary>
        /// Shared by every instance of this class.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _requestUri;

        public RegisteredPackagesRepository(string baseUrl)
        {
            _requestUri = baseUrl;
        }

        public RegisteredPackageResponseDto Register(string accessToken, string partnerId, string customerId,
            PackageRegistrationRequestDto packageDto)
        {
            var request = HttpRequestBuilder
                .PostRequest(RegisteredPackagesUri(partnerId, customerId))
                .WithAuthentication(accessToken)
                .WithContent(JsonConvert.SerializeObject(packageDto))
                .Build();

            // Result blocks the calling thread until the request finishes; transport failures
            // surface wrapped in an AggregateException rather than as LicenseApiException.
            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not register package.");
            }

            return JsonConvert.DeserializeObject<RegisteredPackageResponseDto>(response.Content.ReadAsStringAsync().Result);
        }

        public RegisteredPackageResponseDto[] RegisteredPackages(string accessToken, string partnerId, string customerId)
        {
            var request = HttpRequestBuilder
                .GetRequest(RegisteredPackagesUri(partnerId, customerId))
                .WithAuthentication(accessToken)
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not obtain registered packages.");
            }

            return JsonConvert.DeserializeObject<RegisteredPackageResponseDto[]>(response.Content.ReadAsStringAsync().Result);
        }

        private Uri RegisteredPackagesUri(string partnerId, string customerId)
        {
            // For partner p and customer c the address is _requestUri followed by
            // /Partners/p/Customers/c/RegisteredContainers, used by the POST and the GET alike.
            return new Uri(_requestUri + "/Partners/" + partnerId + "/Customers/" + customerId + "/RegisteredContainers");
        }
    }
}
