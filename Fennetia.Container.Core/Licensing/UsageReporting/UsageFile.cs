/*
 * Wraps an existing usage CSV file. The constructor refuses a path that does not exist, and Write
 * appends one event line, adding the header first when the file is empty. DefaultName gives each
 * user and machine pair its own file name.
 */
using System;
using System.IO;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public sealed class UsageFile
    {
        private readonly string _usageFilePath;
        private const string UsageFileHeader = "TimeStamp,UsageId,PackageId,Event,OS,CpuCoreCount,DeployType,UserSidHash,MachineSidHash,AavVersion,DeploymentVersion";

        public UsageFile(string usageFilePath)
        {
            if (!LongPathFile.Exists(usageFilePath))
            {
                throw new FileNotFoundException("Usage file " + usageFilePath + " not found.");
            }
            _usageFilePath = usageFilePath;
        }

        public static string DefaultName()
        {
            // A null user SID concatenates as empty, so the name then depends on the machine SID
            // alone.
            var sid = Sid.System.UserSid + Sid.System.MachineSid;
			return Crypto.CryptoFactory.Crypto().Sha256(sid) + ".csv";
        }

        public void Write(OfflineUsageEvent offlineUsageEvent)
        {
            var usageFileStream = OpenUsageFile();

            // Disposing the writer flushes the line and also closes the file stream.
            using (var writer = new StreamWriter(usageFileStream))
            {
                
                // The file was opened in Append mode, so Length is its existing size. Zero means a
                // new file, and the header goes first.
                if (usageFileStream.Length == 0)
                {
                    writer.WriteLine(UsageFileHeader);
                }
                
                writer.WriteLine(offlineUsageEvent.ToCsv());
            }
        }

        private FileStream OpenUsageFile()
        {
            // Opening goes through RetryableAction with a count of 3 and a 10 ms delay. Its
            // factory wraps a failure in an IOException that names the path.
            var retryableAction = new RetryableAction(3, TimeSpan.FromMilliseconds(10), e => new IOException($"Failed to write to {_usageFilePath}", e));
            FileStream usageFileStream = retryableAction.Execute(() => LongPathFile.Open(_usageFilePath, FileMode.Append, FileAccess.Write));
            return usageFileStream;
        }
    }
}
