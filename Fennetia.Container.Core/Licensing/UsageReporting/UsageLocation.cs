/*
 * Creates the per-package usage folder for the current UTC month under an existing root, and
 * creates usage files in it on demand. Both the folder and the file creation go through
 * RetryableAction.
 */
using System;
using System.IO;
using log4net;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public sealed class UsageLocation
    {
        private readonly string _path;
        private static readonly ILog Log = LogManager.GetLogger("UsageLocation");

        private UsageLocation(string path)
        {
            _path = path;
        }

        public static UsageLocation Create(string root, string packageId)
        {
            // The root itself is never created; only the subfolders below it are.
            if (!LongPathDirectory.Exists(root))
            {
                throw new DirectoryNotFoundException($"{root} not found");
            }
            var utcNow = DateTime.UtcNow;
            // In month 3 with package id "pkg" this gives root\<year>\03\pkg. The backslashes are
            // literal, so the layout uses Windows separators.
            var usagePath = Path.Combine(root, $@"{utcNow.Year}\{utcNow.Month:D2}\{packageId}");

            var retryableAction = new RetryableAction(3, TimeSpan.FromMilliseconds(1), e => new IOException($"Failed to create usage location {usagePath}", e));
            retryableAction.Execute(() => LongPathDirectory.Create(usagePath, true));

            return new UsageLocation(usagePath);
        }

        public UsageFile CreateFile(string fileName)
        {
            var fullFilePath = Path.Combine(_path, fileName);
            Log.Info("Try to use file " + fullFilePath);
            var retryableAction = new RetryableAction(3, TimeSpan.FromMilliseconds(10), e => new IOException($"Failed to create usage file {fullFilePath}", e));
            retryableAction.Execute(() => CreateFileIfNotExists(fullFilePath));

            // The UsageFile constructor checks again that the file exists.
            return new UsageFile(fullFilePath);
        }

        private void CreateFileIfNotExists(string filePath)
        {
            if (!LongPathFile.Exists(filePath))
            {
                // CreateNew throws if the file appeared after the Exists check. Opening and
                // closing an empty file is all that is needed, because UsageFile writes the header
                // later.
                using (var stream = LongPathFile.Open(filePath, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                }
            }
        }
    }
}
