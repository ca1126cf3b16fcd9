/*
 * One usage record for file storage. Create draws a fresh GUID as its id, and construction gathers
 * the UTC time, OS text, physical core count, hashed user and machine SIDs and component versions.
 * ToCsv writes all of these as one comma-separated line.
 */
using System;
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.Crypto;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    [PublicAPI]
    public class OfflineUsageEvent
    {
        public static OfflineUsageEvent Create(string deployType, string packageId, string @event)
        {
            return new OfflineUsageEvent(
                Guid.NewGuid().ToString(),
                deployType,
                packageId,
                @event);
        }

        public readonly string PackageId;
        private readonly string _event;
        private readonly string _usageId;
        private readonly string _deployType;
        private readonly long _timeStamp;
        private readonly string _os;
        private readonly int _cpuCoreCount;
        /// <summary>
        /// These initialisers run before the constructor body and query the component store, the
        /// Sid statics and the package directory for each new event, so a failure in any of them
        /// fails Create.
        /// </summary>
        private readonly string _aavVersion = new AavStore(AavStore.DefaultRootPath, Environment.Is64BitOperatingSystem).Components().Version();
        private readonly string _userSidHash = CryptoFactory.Crypto().Sha256(Sid.System.UserSid);
        private readonly string _machineSidHash = CryptoFactory.Crypto().Sha256(Sid.System.MachineSid);
        private readonly string _deploymentVersion = VersionedComponent.Deployment(PackageDirectory.DefaultLocation).Version;
        private const string DateFormat = "dd/MM/yyyy HH:mm:ss";

        private OfflineUsageEvent(
            string usageId,
            string deployType, 
            string packageId,
            string @event)
        {
            _usageId = usageId;
            _deployType = deployType;
            _timeStamp = EpochTime.ToEpoch(DateTime.UtcNow);
            _os = Environment.OSVersion.ToString();
            _cpuCoreCount = Processor.Count();
            PackageId = packageId;
            _event = @event;
        }

        public string ToCsv()
        {
            // The column order must match UsageFileHeader in UsageFile. The timestamp is stored as
            // epoch time and converted back to a UTC DateTime for formatting.
            return $"{EpochTime.FromEpoch(_timeStamp).ToString(DateFormat)},{_usageId},{PackageId},{_event},{_os},{_cpuCoreCount},{_deployType},{_userSidHash},{_machineSidHash},{_aavVersion},{_deploymentVersion}";
        }
    }
}
