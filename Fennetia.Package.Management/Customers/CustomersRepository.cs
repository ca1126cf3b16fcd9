/*
 * Fetches the customers of one partner from the licensing API with an authenticated GET, blocking
 * until the reply arrives. A success body is deserialized from JSON into a CustomerDto array; any
 * other status throws a LicenseApiException with the status code and body.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.Customer;
using Newtonsoft.Json;

namespace Fennetia.Package.Management.Customers
{
    public class CustomersRepository : ICustomerRepository
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _requestUri;

        public CustomersRepository(string requestUri)
        {
            _requestUri = requestUri;
        }

        public CustomerDto[] Customers(string accessToken, string partnerId)
        {
            var request = HttpRequestBuilder
                .GetRequest(CustomersUri(partnerId))
                .WithAuthentication(accessToken)
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not get Customers.");
            }

            return JsonConvert.DeserializeObject<CustomerDto[]>(response.Content.ReadAsStringAsync().Result);
        }

        private Uri CustomersUri(string partnerId)
        {
            // The partner ID is joined in without escaping, and new Uri throws UriFormatException
            // unless _requestUri forms an absolute URI.
            return new Uri(_requestUri + "/Partners/" + partnerId + "/Customers");
        }
    }
}
