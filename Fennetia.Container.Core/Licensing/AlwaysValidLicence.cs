/*
 * Implements ILicence as a licence that permits everything. Deploying and running are allowed,
 * every machine, user, container and container-version check passes, and it never expires. Storing
 * and recording usage do nothing. AccessTokenLicenceRetrievalService returns it when it was given
 * no access token.
 */
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing
{
    public class AlwaysValidLicence : ILicence
    {
        public bool CanDeploy()
        {
            return true;
        }

        public bool CanRun()
        {
            return true;
        }

        public bool IsForMachine(string machineSid)
        {
            return true;
        }

        public bool IsForUser(string userHash)
        {
            return true;
        }

        public bool IsForContainer(string containerId)
        {
            return true;
        }

        public bool IsForContainerVersion(string containerHash)
        {
            return true;
        }

        public bool IsExpired()
        {
            return false;
        }

        public void Store(RunTokenStore tokenStore, PackageId packageId)
        {
        }

        public void RecordUsage(ILicenseUsageStore licensingUsageStore, DeploymentScope scope)
        {
        }
    }
}
