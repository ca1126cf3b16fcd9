/*
 * Directory helpers built on LongPathDirectory. One creates a folder on demand and reports whether
 * it already existed; the other probes write access by creating and deleting a temporary file.
 */
using System;
using System.IO;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core
{
    public static class LongPathDirectoryExtensions
    {
        /// <summary>
        /// Returns true if the folder was already there, false if this call created it.
        /// </summary>
        internal static bool EnsureDirectoryExists(this string path)
        {
            if (LongPathDirectory.Exists(path))
            {
                return true;
            }

            LongPathDirectory.Create(path, true);
            return false;
        }

        /// <summary>
        /// A folder created only for the probe is removed again afterwards. Only
        /// UnauthorizedAccessException gives false; other IO errors propagate.
        /// </summary>
        internal static bool IsWritable(this string folderPath)
        {
            try
            {
                var didExist = EnsureDirectoryExists(folderPath);

                var tempFile = Path.Combine(folderPath, Guid.NewGuid() + "_tempFile.txt");
                File.WriteAllText(tempFile, "test");
                File.Delete(tempFile);

                if (!didExist)
                {
                    LongPathDirectory.Delete(folderPath);
                }

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
