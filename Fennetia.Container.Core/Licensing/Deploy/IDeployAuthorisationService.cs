namespace Fennetia.Container.Core.Licensing.Deploy
{
    public interface IDeployAuthorisationService
    {
        ValidationResult IsDeployAuthorised(DeploymentScope deployType);
        void ReportDeployment(DeploymentScope scope);
    }

    /// <summary>
    /// Builds the deploy authorisation service for the access tokens it can handle.
    /// </summary>
    public interface IDeployAccessTokenAuthServiceFactory
    {
        IDeployAuthorisationService DeployAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken);
        bool CanHandle(JwtToken accessToken);
    }
}
