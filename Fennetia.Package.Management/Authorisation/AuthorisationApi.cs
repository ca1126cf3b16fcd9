/*
 * Obtains an access token by posting a password-realm grant to the endpoint URI given at
 * construction, with a JSON body built from the caller's credentials, scope, audience and client
 * id. AccessToken waits on the shared HttpClient for the reply. It throws AuthenticationException
 * with the status and response body when the reply is not a success. Otherwise it returns the
 * access_token field of the JSON reply.
 */
namespace Fennetia.Package.Management.Authorisation
{
    using System;
    using System.Net.Http;
    using System.Security.Authentication;
    using Container.Core.Licensing.API;
    using Container.Core.Licensing;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class AuthorisationApi : IAuthorisationApi
    {
        private readonly string _requestUri;

        /// <summary>
        /// Static, so one client is shared by every instance and every call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public AuthorisationApi(string requestUri)
        {
            _requestUri = requestUri;
        }

        public string AccessToken(string username, string password, string scope, string containersAudience, string billingClientId)
        {
            var req = HttpRequestBuilder
                .PostRequest(Auth0Uri())
                .WithContent(PasswordRequestBody(containersAudience, billingClientId, username, password, scope))
                .Build();
            // Blocks the calling thread until the reply arrives, keeping the method synchronous.
            var res = Client.SendAsync(req).Result;
            if (!res.IsSuccessStatusCode)
            {
                throw new AuthenticationException(string.Format(
                    "Status code: {0}. Content: {1}. Unable to log in.",
                    res.StatusCode, res.Content.ReadAsStringAsync().Result));
            }
            dynamic resObj = JsonConvert.DeserializeObject(res.Content.ReadAsStringAsync().Result);
            // A reply body that deserializes to null, such as the JSON literal null, yields a null
            // token rather than an exception.
            string accessToken = resObj == null ? null : resObj.access_token.ToString();
            return accessToken;
        }

        private static string PasswordRequestBody(string audience, string clientId, string username, string password, string scope)
        {
            dynamic body = new JObject();
            body.audience = audience;
            body.grant_type = "http://auth0.com/oauth/grant-type/password-realm";
            body.client_id = clientId;
            body.username = username;
            body.password = password;
            body.scope = scope;
            body.realm = "Licensing";

            return body.ToString();
        }

        private Uri Auth0Uri()
        {
            return new Uri(_requestUri ?? "");
        }
    }
}
