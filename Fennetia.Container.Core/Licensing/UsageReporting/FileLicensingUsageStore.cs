/*
 * Writes usage events to CSV files under a local usage directory instead of sending them to a
 * service. The Run and Deploy factories fix the event name recorded by every later call. Record
 * builds an offline event from the scope and package id and hands it to FileUsageStore, and the
 * token argument is not used.
 */
using System;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class FileLicensingUsageStore : ILicenseUsageStore
    {
        private readonly string _packageId;
        private readonly string _event;
        private readonly FileUsageStore _fileUsageStore;

        private FileLicensingUsageStore(string usageLocation, string packageId, string @event)
        {
            _packageId = packageId;
            _event = @event;
            _fileUsageStore = new FileUsageStore(usageLocation);
        }

        public static ILicenseUsageStore Run(string usageLocation, string packageId)
        {
            return Create(usageLocation, packageId,"RunStarted");
        }

        public static ILicenseUsageStore Deploy(string usageLocation, string packageId)
        {
            return Create(usageLocation, packageId,"DeploymentAuthorised");
        }

        private static FileLicensingUsageStore Create(string usageLocation, string packageId,string @event)
        {
            // Only the location is checked here; the package id is passed on as given.
            if (string.IsNullOrEmpty(usageLocation))
            {
                throw new ArgumentException("Usage location must be provided");
            }

            return new FileLicensingUsageStore(usageLocation, packageId, @event);
        }

        public void Record(DeploymentScope scope, JwtToken token)
        {
            var usageEvent = OfflineUsageEvent.Create(scope.ToString(), _packageId, _event);
            _fileUsageStore.Record(usageEvent);
        }
    }
}
