/*
 * A static factory fixes the method and address. The optional With calls may follow in any order,
 * and each call replaces the earlier value. Build then assembles a new HttpRequestMessage from the
 * fields, so repeated calls yield separate requests.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Fennetia.Container.Core.Licensing.API
{
    /// <summary>
    /// Builds a request to the licensing services: method and address, an optional authorization
    /// header, and an optional body sent and accepted in the API version's media type.
    /// </summary>
    public class HttpRequestBuilder
    {
        private readonly HttpMethod _method;
        private readonly Uri _uri;
        private AuthenticationHeaderValue _authentication;
        private string _content;
        /// <summary>
        /// Starts at ApiVersion.Default(), so Build has a media type even when WithVersion is never
        /// called.
        /// </summary>
        private ApiVersion _version = ApiVersion.Default();

        private HttpRequestBuilder(HttpMethod method, Uri uri)
        {
            _method = method;
            _uri = uri;
        }

        public static HttpRequestBuilder GetRequest(Uri uri)
        {
            return new HttpRequestBuilder(HttpMethod.Get, uri);
        }

        public static HttpRequestBuilder PostRequest(Uri uri)
        {
            return new HttpRequestBuilder(HttpMethod.Post, uri);
        }

        /// <summary>
        /// The scheme defaults to Bearer; the header value is built immediately from the token
        /// given.
        /// </summary>
        public HttpRequestBuilder WithAuthentication(string token, string scheme = "Bearer")
        {
            _authentication = new AuthenticationHeaderValue(scheme, token);
            return this;
        }

        public HttpRequestBuilder WithContent(string content)
        {
            _content = content;
            return this;
        }

        public HttpRequestBuilder WithVersion(ApiVersion version)
        {
            _version = version;
            return this;
        }

        public HttpRequestMessage Build()
        {
            var request = new HttpRequestMessage(_method, _uri);
            // Assigned even when no authentication was set; a null value leaves the request
            // without an Authorization header.
            request.Headers.Authorization = _authentication;
            // The version's media type is used both for Accept and for the body's content type, so
            // the two always agree.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(_version.MediaType()));
            // Only a null body is skipped; an empty string still produces empty UTF-8 content.
            if (_content != null)
            {
                request.Content = new StringContent(_content, Encoding.UTF8, _version.MediaType());
            }

            return request;
        }
    }
}
