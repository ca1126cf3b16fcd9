namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    /// <summary>
    /// Where the usage a licence allows is recorded.
    /// </summary>
    public interface ILicenseUsageStore
    {
        void Record(DeploymentScope scope, JwtToken token);
    }
}
