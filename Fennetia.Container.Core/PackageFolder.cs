/*
 * Represents one folder of a package, known by the package root and the folder's full path. Create
 * mirrors the folder's position under a new root and returns a PackageFolder for the copy, and
 * CopyIn then places files into it. Delete removes the folder tree at once, while DeleteOnReboot
 * schedules it for removal at the next restart.
 */
using System;
using System.IO;
using Fennetia.Container.Core.Utilities;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core
{
    public sealed class PackageFolder
    {
        private readonly string _packageDirectory;
        private readonly string _fullFolderPath;
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger("PackageFolder");


        public PackageFolder(string packageDirectory, string fullFolderPath)
        {
            _packageDirectory = packageDirectory;
            _fullFolderPath = fullFolderPath;
        }

        /// <summary>
        /// The path relative to the package root is recreated under destinationFolder, which
        /// becomes the new instance's root. With root "C:\pkg", folder "C:\pkg\a\b" and destination
        /// "D:\out", the result is "D:\out\a\b".
        /// </summary>
        public PackageFolder Create(string destinationFolder)
        {
            var relativePath = _fullFolderPath.RelativeTo(_packageDirectory);
            var destinationDirectory = CreateDestinationDirectory(destinationFolder, relativePath);

            _log.Debug($"Creating folder {destinationDirectory}");
            return new PackageFolder(destinationFolder, destinationDirectory);
        }

        public void CopyIn(string sourceFilePath)
        {
            // Path.GetFileName returns null only for a null path, so this check catches a null
            // argument.
            var fileName = Path.GetFileName(sourceFilePath);
            if (fileName == null)
            {
                throw new ArgumentException("Could not get filename for " + sourceFilePath, nameof(sourceFilePath));
            }

            var destPath = Path.Combine(_fullFolderPath, fileName);

            _log.Debug($"Copying from {sourceFilePath} to {destPath}");
            // An existing file with the same name is overwritten.
            LongPathFile.Copy(sourceFilePath, destPath, overwrite: true);
        }

        private static string CreateDestinationDirectory(string destinationFolder, string relativePath)
        {
            string newDirectoryToCreate = Path.Combine(destinationFolder, relativePath);
            new LongPath(newDirectoryToCreate).EnsureDirectoryExists();
            return newDirectoryToCreate;
        }

        public void Delete()
        {
            if (LongPathDirectory.Exists(_fullFolderPath))
            {
                LongPathDirectory.Delete(_fullFolderPath, true);
            }
        }

        public void DeleteOnReboot()
        {
            // Callers without administrator rights return without scheduling or logging anything,
            // because registering a delayed delete requires those rights.
            if (!RunningUser.IsAdmin)
            {
                return;
            }
            MarkFileToBeDeleted(_fullFolderPath);
            _log.Info($"Marking folder {_fullFolderPath} to be deleted at next reboot.");
        }

        /// <summary>
        /// A folder's files and subfolders are scheduled before the folder because a delayed
        /// delete only removes a directory that is empty by then. Failures are logged, not thrown.
        /// </summary>
        private void MarkFileToBeDeleted(string filePath)
        {
            // For a file the directory test fails, so the recursion stops and only the file itself
            // is scheduled.
            foreach (var subPath in Directory.Exists(filePath) ? Directory.GetFileSystemEntries(filePath) : new string[0])
            {
                MarkFileToBeDeleted(subPath);
            }

            // A null new name together with the delay flag asks Windows to delete the path at the
            // next restart instead of moving it.
            if (!NativeMethods.MoveFileEx(filePath, null, MoveFileFlags.DelayUntilReboot))
            {
                _log.Info("Unable to schedule " + filePath + " for deletion");
            }
        }

        public override string ToString()
        {
            return "Path: " + _fullFolderPath;
        }


        public string FilePath()
        {
            return _fullFolderPath;
        }
    }
}
