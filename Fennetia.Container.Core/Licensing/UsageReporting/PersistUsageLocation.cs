/*
 * Package step that passes its usage location to the deployment target's PersistUsageLocation.
 * What is stored, and where, is up to the target.
 */
using Fennetia.Container.Core.Steps;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    class PersistUsageLocation : IPackageStep
    {
        private readonly string _usageLocation;

        public PersistUsageLocation(string usageLocation)
        {
            _usageLocation = usageLocation;
        }

        public void Execute(IDeploymentTarget deploymentTarget)
        {
            deploymentTarget.PersistUsageLocation(_usageLocation);
        }
    }
}
