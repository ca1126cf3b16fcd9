/*
 * Posts an OnlineUsageEvent as JSON to the UsageEvents path under the base URL with a bearer
 * token. It blocks on the shared static HttpClient and returns the raw response for the caller to
 * check.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing.API;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class UsageEventsApi
    {
        private readonly string _requestUri;
        private static readonly HttpClient Client = new HttpClient();

        public UsageEventsApi(string baseUrl)
        {
            _requestUri = baseUrl;
        }

        public HttpResponseMessage Send(string token, OnlineUsageEvent onlineUsageEvent)
        {
            var content = JsonConvert.SerializeObject(onlineUsageEvent);
            var httpRequest = HttpRequestBuilder.PostRequest(UsageEventsUri())
                .WithAuthentication(token, "bearer")
                .WithContent(content)
                .Build();


            return Client.SendAsync(httpRequest).Result;
        }

        private Uri UsageEventsUri()
        {
            // Plain concatenation, so the base URL must be absolute, and a trailing slash gives a
            // double slash.
            return new Uri(_requestUri + "/UsageEvents");
        }
    }
}
