/*
 * Requests a deploy access test token for a package from the licensing service. Create posts a
 * JSON body holding the package id as ContainerId to the DeployAccessTestTokens endpoint with
 * bearer authentication. It blocks on the response and returns the body text unchanged on success.
 */
using System;
using System.Net.Http;
using Fennetia.Container.Core.Licensing.API;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.DeployAccessTestToken
{
	public class DeployAccessTestTokensRepository : IDeployAccessTestTokensRepository
	{
		private readonly string _requestUri;
		/// <summary>
		/// A single static HttpClient is shared by every instance of the repository.
		/// </summary>
		private static readonly HttpClient Client = new HttpClient();

		public DeployAccessTestTokensRepository(string requestUri)
		{
			_requestUri = requestUri;
		}

		public string Create(string authToken, string packageId)
		{
			var deployAccessTestTokenRequestDto = new DeployAccessTestTokenRequestDto
			{
				ContainerId = packageId
			};
			var httpRequestMessage = HttpRequestBuilder.PostRequest(DeployAccessTestTokensUri())
				.WithAuthentication(authToken, "bearer")
				.WithContent(JsonConvert.SerializeObject(deployAccessTestTokenRequestDto)).Build();

			var response = Client.SendAsync(httpRequestMessage).Result;

			if (response.IsSuccessStatusCode)
			{
				return response.Content.ReadAsStringAsync().Result;
			}

			// A non-success status becomes a LicenseApiException that carries both the status code
			// and the response body.
			throw new LicenseApiException($"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not generate a deploy access test token.");
		}

		private Uri DeployAccessTestTokensUri()
		{
			// The segment is appended by plain concatenation, so "…/api" becomes
			// "…/api/DeployAccessTestTokens", and a request URI ending in a slash gives a double
			// slash.
			return new Uri(_requestUri + "/DeployAccessTestTokens");
		}
	}

	[UsedImplicitly(ImplicitUseTargetFlags.Members)]
	public class DeployAccessTestTokenRequestDto
	{
		public string ContainerId { get; set; }
	}
}
