/*
 * Usage store that discards every record it is given.
 */
namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class NullUsageStore : ILicenseUsageStore
    {
        public void Record(DeploymentScope scope, JwtToken token)
        {
        }
    }
}
