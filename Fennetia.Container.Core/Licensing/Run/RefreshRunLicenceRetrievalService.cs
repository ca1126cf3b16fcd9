/*
 * Obtains a run licence by exchanging a refresh token with the package authorisation API. Licence
 * sends the scope as a usage event and expects a JSON body holding an access token and a store
 * location. It raises OnRunTokenStoreLocationAdded with the chosen RunTokenStore and then builds
 * the licence from the access token, so subscribers learn the store before the licence is created.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing.PackageAuthorisation;
using Fennetia.Container.Core.Licensing.UsageReporting;
using log4net;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class RefreshRunLicenceRetrievalService : ILicenceRetrievalService
	{
		private delegate HttpResponseMessage TokenExchange(string usageInformation);

		/// <summary>
		/// Starts with an empty handler, so raising the event needs no null check even when there
		/// are no subscribers.
		/// </summary>
		public event EventHandler<RunTokenStoreLocationEventArgs>
			OnRunTokenStoreLocationAdded = (a, b) => { };

		private readonly TokenExchange _tokenExchangeStrategy;
		private readonly static ILog Log = LogManager.GetLogger("RefreshRunLicenceRetrievalService");
		private readonly string _type;

		private static TokenExchange RunExchange(string refreshToken,
			IPackageAuthorisationApi api)
		{
			return usageInformation => api.RunAuthorisationResponse(refreshToken, usageInformation);
		}

		public static RefreshRunLicenceRetrievalService Run(string refreshToken, IPackageAuthorisationApi api)
		{
			return new RefreshRunLicenceRetrievalService(RunExchange(refreshToken, api), "run");
		}

		private RefreshRunLicenceRetrievalService(TokenExchange exchange, string type)
		{
			_tokenExchangeStrategy = exchange;
			_type = type;
		}

		public ILicence Licence(DeploymentScope scope)
		{
			var response =
				_tokenExchangeStrategy(
					OnlineAuthoriseUsageEvent.Create(scope.ToString()).ToJson());

			// Here the body goes only to the debug log, and the exception carries just the status
			// code.
			if (!response.IsSuccessStatusCode)
			{
				var responseContent = response.Content.ReadAsStringAsync().Result;
				Log.Debug("Invalid token returned: " + responseContent);
				throw new InvalidLicenceException(string.Format(
					"Could not authorise {0} with the provided token. Response : {1}", _type, response.StatusCode));
			}

			var runResponseDto = JsonConvert.DeserializeObject<AuthoriseRunResponseDto>(response.Content.ReadAsStringAsync().Result);
			// DeserializeObject yields null for an empty body or a JSON null literal, and that
			// case is treated like a failed response.
			if (runResponseDto == null)
			{
				var responseContent = response.Content.ReadAsStringAsync().Result;
				Log.Debug("Invalid token returned: " + responseContent);
				throw new InvalidLicenceException(string.Format(
					"Could not authorise {0} with the provided token. Response : {1} ", _type, response.StatusCode));
			}

			var accessToken = JwtToken.Create(runResponseDto.AccessToken);
			// "roaming" in any letter case selects the roaming store. Any other value falls back
			// to Local for a user scope and to Common otherwise, so "Roaming" gives roaming, while
			// "machine" with a user scope gives Local.
			OnRunTokenStoreLocationAdded(this, new RunTokenStoreLocationEventArgs
			{
				RunTokenStore = runResponseDto.RunStoreLocation.Equals("roaming", StringComparison.OrdinalIgnoreCase)
					? RunTokenStore.Roaming
					: RunTokenStore.CreateFrom(scope),
			});
			return new AccessTokenLicenceRetrievalService(accessToken).Licence(scope);
		}
	}

	public class RunTokenStoreLocationEventArgs : EventArgs
	{
		public RunTokenStore RunTokenStore { get; set; }
	}

	/// <summary>
	/// Shape of the body read in Licence. Newtonsoft.Json matches its property names to the JSON
	/// fields.
	/// </summary>
	public class AuthoriseRunResponseDto
	{
		public string AccessToken { get; set; }
		public string RunStoreLocation { get; set; }
	}
}
