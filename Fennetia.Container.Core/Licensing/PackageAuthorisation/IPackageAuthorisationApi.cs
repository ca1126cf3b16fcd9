using System.Net.Http;

namespace Fennetia.Container.Core.Licensing.PackageAuthorisation
{
    /// <summary>
    /// Exchanges a refresh token for an access token to deploy or to run.
    /// </summary>
    public interface IPackageAuthorisationApi
    {
        HttpResponseMessage DeployAuthorisationResponse(string refreshToken, string content);
        HttpResponseMessage RunAuthorisationResponse(string refreshToken, string content);
    }
}
