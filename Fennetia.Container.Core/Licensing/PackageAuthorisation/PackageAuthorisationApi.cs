/*
 * Sends licensing authorisation requests over HTTP. Each public method builds a
 * bearer-authenticated POST carrying the caller's content to a path under the base URL, sends it
 * through one HttpClient shared by every instance, and blocks until the response arrives. Callers
 * get the raw HttpResponseMessage and must check the status themselves.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing.API;

namespace Fennetia.Container.Core.Licensing.PackageAuthorisation {
    
    public class PackageAuthorisationApi : IPackageAuthorisationApi {
        private readonly string _baseUrl;
        /// <summary>
        /// Static, so every instance reuses one client and its connections.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        
        public PackageAuthorisationApi(string url) 
        {
            _baseUrl = url;
        }

        public HttpResponseMessage DeployAuthorisationResponse(string refreshToken, string content) {
            var httpRequest = HttpRequestBuilder.PostRequest(AuthoriseDeploymentUri())
                .WithAuthentication(refreshToken, "bearer")
                .WithContent(content)
                .WithVersion(ApiVersion.LicensingV1())
                .Build();

            // .Result blocks the calling thread, and a transport failure surfaces here as an
            // AggregateException.
            return Client.SendAsync(httpRequest).Result;
        }

        /// <summary>
        /// Unlike the deployment call, this request has no API version attached.
        /// </summary>
        public HttpResponseMessage RunAuthorisationResponse(string refreshToken, string content) {
            var httpRequest = HttpRequestBuilder.PostRequest(AuthoriseRunUri())
                .WithAuthentication(refreshToken, "bearer")
                .WithContent(content)
                .Build();

            return Client.SendAsync(httpRequest).Result;
        }

        private Uri AuthoriseDeploymentUri() {
            // The path is joined by plain concatenation, so a base URL ending in "/" yields a
            // double slash, and a relative base URL makes the Uri constructor throw.
            return new Uri(_baseUrl + "/AuthoriseDeployment");
        }

        private Uri AuthoriseRunUri() {
            return new Uri(_baseUrl + "/AuthoriseRun");
        }
    }
}
