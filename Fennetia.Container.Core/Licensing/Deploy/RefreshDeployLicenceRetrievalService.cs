/*
 * Obtains a deploy licence by exchanging a refresh token with the package authorisation API.
 * Deploy captures the token and the API in a TokenExchange delegate. Licence sends the scope as a
 * usage event, parses the returned body as a JWT and hands it to
 * AccessTokenLicenceRetrievalService to build the licence.
 */
using System.Net.Http;
using Fennetia.Container.Core.Licensing.PackageAuthorisation;
using Fennetia.Container.Core.Licensing.UsageReporting;
using log4net;

namespace Fennetia.Container.Core.Licensing.Deploy
{
    public class RefreshDeployLicenceRetrievalService : ILicenceRetrievalService
    {
        /// <summary>
        /// Stands for the HTTP call: it takes the serialised usage event and returns the raw
        /// response.
        /// </summary>
        private delegate HttpResponseMessage TokenExchange(string usageInformation);

        private readonly TokenExchange _tokenExchangeStrategy;
        private readonly static ILog Log = LogManager.GetLogger("RefreshDeployLicenceRetrievalService");
        /// <summary>
        /// Label used only in the log and exception text; Deploy always sets it to "deployment".
        /// </summary>
        private readonly string _type;

        private static TokenExchange DeployExchange(string refreshToken, IPackageAuthorisationApi api)
        {
            return usageInformation => api.DeployAuthorisationResponse(refreshToken, usageInformation);
        }

        public static ILicenceRetrievalService Deploy(string refreshToken, IPackageAuthorisationApi api)
        {
            return new RefreshDeployLicenceRetrievalService(DeployExchange(refreshToken, api), "deployment");
        }

        private RefreshDeployLicenceRetrievalService(TokenExchange exchange, string type)
        {
            _tokenExchangeStrategy = exchange;
            _type = type;
        }

        public ILicence Licence(DeploymentScope scope)
        {
            var response =
                _tokenExchangeStrategy(
                    OnlineAuthoriseUsageEvent.Create(scope.ToString()).ToJson());

            // On failure the log records only the status code, while the exception message carries
            // the response body. Blocking on .Result makes the whole exchange synchronous.
            if (!response.IsSuccessStatusCode)
            {
                var responseContent = response.Content.ReadAsStringAsync().Result;
                Log.DebugFormat("Could not authorise {0} with the provided token. Response: {1}", this._type, response.StatusCode);
                throw new InvalidLicenceException("Could not authorise " + this._type + " with the provided token. " +
                                                  responseContent);
            }

            var responseString = response.Content.ReadAsStringAsync().Result;
            return new AccessTokenLicenceRetrievalService(JwtToken.Create(responseString)).Licence(scope);
        }
    }
}
