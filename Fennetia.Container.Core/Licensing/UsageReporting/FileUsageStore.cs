/*
 * Appends one offline event per call to the current user and machine's CSV file inside
 * root\year\month\packageId.
 */
using log4net;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class FileUsageStore
    {
        private readonly string _usageLocation;
        private static readonly ILog Log = LogManager.GetLogger("FileUsageStore");

        public FileUsageStore(string usageLocation)
        {
            _usageLocation = usageLocation;
        }

        public void Record(OfflineUsageEvent @event)
        {
            // The location is resolved again on every call, so events move into a new month folder
            // as time passes.
            var usage = UsageLocation.Create(_usageLocation, @event.PackageId);
            usage.CreateFile(UsageFile.DefaultName()).Write(@event);
            Log.Info("Usage is recorded");
        }
    }
}
