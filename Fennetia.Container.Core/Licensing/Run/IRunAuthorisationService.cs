namespace Fennetia.Container.Core.Licensing.Run
{
    public interface IRunAuthorisationService
    {
        ValidationResult IsRunAuthorised(DeploymentScope scope);
        void ReportRun(DeploymentScope scope);
    }

    /// <summary>
    /// Builds the run authorisation service for the access tokens it can handle.
    /// </summary>
    public interface IRunAccessTokenAuthServiceFactory
    {
        IRunAuthorisationService RunAuthorisationService(PackageId id, PackageHashFunc hashFunc, JwtToken accessToken, LicenseService service);
        bool CanHandle(JwtToken accessToken);
    }
}
