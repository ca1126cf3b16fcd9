/*
 * Describes the machine and deployment for an authorisation request. Create assigns a new GUID and
 * the deploy type, and construction fills in the OS text and physical core count. Field
 * initialisers add the hashed user and machine SIDs and the component versions.
 */
using System;
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.Crypto;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    [PublicAPI]
    public class OnlineAuthoriseUsageEvent
    {
        public static OnlineAuthoriseUsageEvent Create(string deployType)
        {
            return new OnlineAuthoriseUsageEvent(
                Guid.NewGuid().ToString(), 
                deployType);
        }
        public readonly string UsageId;
        public readonly string DeployType;
	    public readonly string Os;
        public readonly int CpuCoreCount;
        public readonly string UserSidHash = CryptoFactory.Crypto().Sha256(Sid.System.UserSid);
        public readonly string MachineSidHash = CryptoFactory.Crypto().Sha256(Sid.System.MachineSid);
        public readonly string AavVersion =
            new AavStore(AavStore.DefaultRootPath, Environment.Is64BitOperatingSystem).Components().Version();
        public readonly string DeploymentVersion = VersionedComponent.Deployment(PackageDirectory.DefaultLocation).Version;

        private OnlineAuthoriseUsageEvent(
            string usageId,
            string deployType)
        {
            UsageId = usageId;
            DeployType = deployType;
            Os = Environment.OSVersion.ToString();
            CpuCoreCount = Processor.Count();
        }

        public string ToJson()
        {
	        // Newtonsoft serialises public fields by default, so each field's name becomes a JSON
	        // property and renaming one changes the payload.
	        return JsonConvert.SerializeObject(this);
	    }
	}
}
