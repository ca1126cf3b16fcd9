/*
 * Checks that an API answers on its Ping path by sending GET and POST requests that carry no
 * authentication. Verify turns every outcome into a ValidationResult instead of throwing. A
 * non-success status or an exception becomes a failure naming the HTTP method and the base
 * address, and success is logged at debug level.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Licensing.API;
using Fennetia.Container.Core.Licensing.Ping;
using log4net;

namespace Fennetia.Package.Management.Ping
{
    internal class VerificationRepository : IVerificationRepository
    {
        private static readonly HttpClient Client = new HttpClient();
        private static readonly ILog Log = LogManager.GetLogger(nameof(VerificationRepository));

        private readonly string _requestUri;

        public VerificationRepository(string requestUri)
        {
            _requestUri = requestUri;
        }

        public ValidationResult Get()
        {
            // PingUri runs before Verify's try block, so a UriFormatException from a bad base
            // address reaches the caller instead of becoming a failure result.
            var request = HttpRequestBuilder
                .GetRequest(PingUri())
                .Build();
            return Verify(request);
        }

        public ValidationResult Post()
        {
            var request = HttpRequestBuilder
                .PostRequest(PingUri())
                .Build();
            return Verify(request);
        }

        private ValidationResult Verify(HttpRequestMessage apiRequest)
        {
            try
            {
                var response = Client.SendAsync(apiRequest).Result;
                if (!response.IsSuccessStatusCode)
                {
                    return ValidationResult.Failure($"{apiRequest.Method.Method} request to {_requestUri} failed. Status Code: {response.StatusCode}. Error: {response.Content.ReadAsStringAsync().Result}");
                }
            }
            catch (Exception e)
            {
                // Result wraps failures in an AggregateException, so the inner exception carries
                // the actual cause; if it is null, the message ends right after "failed.".
                return ValidationResult.Failure($"{apiRequest.Method.Method} request to {_requestUri} failed. {e.InnerException}");
            }
            
            Log.Debug(apiRequest.Method.Method + " request to " + _requestUri + " was successful.");            
            return ValidationResult.Success;
        }

        private Uri PingUri()
        {
            return new Uri(_requestUri + "/Ping");
        }
    }
}
