using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// What a licence token allows and whom it is bound to.
    /// </summary>
    public interface ILicence
    {
        bool CanDeploy();
        bool CanRun();
        bool IsForMachine(string machineSid);
        bool IsForUser(string userHash);
        bool IsForContainer(string containerId);
        bool IsForContainerVersion(string containerHash);
        bool IsExpired();
        void Store(RunTokenStore tokenStore, PackageId packageId);
        void RecordUsage(ILicenseUsageStore licensingUsageStore, DeploymentScope scope);
    }

    public interface ILicenceRetrievalService
    {
        ILicence Licence(DeploymentScope scope);
    }

    /// <summary>
    /// Deploy and run authorisation together, as the licence service and its always-enabled
    /// default provide them.
    /// </summary>
    public interface IAuthorisationService : Deploy.IDeployAuthorisationService, Run.IRunAuthorisationService
    {
    }

    public static class ExitCode
    {
        public const int InvalidLicence = Errors.InvalidLicenseException;
    }

    public interface IUserAuthentication
    {
        string AuthenticationToken(string requestedScopes);
    }
}
