/*
 * Fetches the partner list from the licensing API by sending an authenticated GET to its Partners
 * path and blocking for the reply. A success body is read as a JSON PartnerDto array; any other
 * status throws LicenseApiException with the status code and body.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.Partner;
using Newtonsoft.Json;

namespace Fennetia.Package.Management.Partners
{
    public class PartnersRepository : IPartnerRepository
    {
        private static readonly HttpClient Client = new HttpClient();

        private readonly string _requestUri;

        public PartnersRepository(string requestUri)
        {
            _requestUri = requestUri;
        }

        public PartnerDto[] Partners(string accessToken)
        {
            var request = HttpRequestBuilder
                .GetRequest(PartnersUri())
                .WithAuthentication(accessToken)
                .Build();

            var response = Client.SendAsync(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseApiException(
                    $"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not get Partners.");
            }

            return JsonConvert.DeserializeObject<PartnerDto[]>(response.Content.ReadAsStringAsync().Result);
        }

        private Uri PartnersUri()
        {
            // Unlike the other addresses this one needs no IDs: it is _requestUri plus /Partners.
            return new Uri(_requestUri + "/Partners");
        }
    }
}
