/*
 * Usage event posted to the online endpoint. It carries an event name and deploy type alongside a
 * new GUID, OS text, physical core count, hashed SIDs and component versions. UsageEventsApi
 * serialises it with Newtonsoft's defaults, which gives the same result as ToJson.
 */
using System;
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.Crypto;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    [PublicAPI]
    public class OnlineUsageEvent
    {
        /// <summary>
        /// The argument order is event then deploy type, unlike OfflineUsageEvent.Create, which
        /// takes the deploy type first and the event name last.
        /// </summary>
        public static OnlineUsageEvent Create(string @event, string deployType)
        {
            return new OnlineUsageEvent(
                Guid.NewGuid().ToString(),
                @event, 
                deployType);
        }
        public readonly string UsageId;
	    public readonly string Os;
	    public readonly int CpuCoreCount;
	    public readonly string Event;
	    public readonly long TimeStamp;
        public readonly string DeployType;
        /// <summary>
        /// Computed per instance from the process-wide Sid.System values, so every event from one
        /// process carries the same hashes.
        /// </summary>
        public readonly string UserSidHash = CryptoFactory.Crypto().Sha256(Sid.System.UserSid);
        public readonly string MachineSidHash = CryptoFactory.Crypto().Sha256(Sid.System.MachineSid);
        public readonly string AavVersion =
            new AavStore(AavStore.DefaultRootPath, Environment.Is64BitOperatingSystem).Components().Version();
        public readonly string DeploymentVersion = VersionedComponent.Deployment(PackageDirectory.DefaultLocation).Version;

        private OnlineUsageEvent(string usageId,
            string @event,
            string deployType)
        {
            UsageId = usageId;
            Os = Environment.OSVersion.ToString();
            CpuCoreCount = Processor.Count();
            Event = @event;
            DeployType = deployType;
        }

        public string ToJson()
        {
	        return JsonConvert.SerializeObject(this);
	    }
	}
}
