/*
 * Represents one file of a package by its path and the package directory it belongs to, and
 * copies, moves, deletes and checksums it. MoveTo and ChangeFolder never change this instance;
 * they return a new PackageFile with the same package directory and the new path, so callers must
 * keep the returned object. Disk access goes through the long-path file and directory calls, and
 * deletion at reboot goes through MoveFileEx.
 */
using System;
using System.IO;
using Fennetia.Container.Core.Eulas;
using Fennetia.Container.Core.Utilities;
using log4net;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core
{
    public sealed class PackageFile : IPackageFile
    {
        private readonly string _packageDirectory;
        private readonly string _filePath;
        private readonly static ILog Log = LogManager.GetLogger("PackageFile");
        private string _checksum;

        public PackageFile(string packageDirectory, string filePath)
        {
            _packageDirectory = packageDirectory;
            _filePath = filePath;
        }

        public string FileName()
        {
            return Path.GetFileName(_filePath);
        }

        public string FilePath()
        {
            return _filePath;
        }

        private string RelativePath => _filePath.RelativeTo(_packageDirectory);

        public void CopyTo(string destinationFolder)
        {
            var sourceFolder = new PackageFolder(_packageDirectory, new LongPath(_filePath).GetDirectoryName());
            sourceFolder
                .Create(destinationFolder)
                .CopyIn(Path.Combine(_packageDirectory, _filePath));
        }

        public IPackageFile ChangeFolder(string outputDirectory)
        {
            // Only computes a path: the file's position relative to the package directory is
            // placed under outputDirectory, and nothing on disk is touched.
            return new PackageFile(_packageDirectory, Path.Combine(outputDirectory, RelativePath));
        }

        private bool CanMoveTo(string destinationFolder)
        {
            // A null destination, or one on another root (compared case-insensitively, so "c:\"
            // matches "C:\"), makes MoveTo throw ArgumentException.
            return destinationFolder != null &&
                Path.GetPathRoot(destinationFolder).Equals(Path.GetPathRoot(_filePath), StringComparison.OrdinalIgnoreCase);
        }

        public IPackageFile MoveTo(string destinationFolder)
        {
            if (!CanMoveTo(destinationFolder))
            {
                throw new ArgumentException("Cannot move file between drives");
            }

            if (!LongPathDirectory.Exists(destinationFolder))
            {
                LongPathDirectory.Create(destinationFolder, true);
            }

            var destinationFilePath = Path.Combine(destinationFolder, FileName());
            LongPathFile.Move(_filePath, destinationFilePath);
            return new PackageFile(_packageDirectory, destinationFilePath);
        }

        public override string ToString()
        {
            return "File path " + _filePath;
        }

        public void Delete()
        {
            LongPathFile.Delete(_filePath);
        }

        public void DeleteOnReboot()
        {
            // Without admin rights the request is only logged and skipped; no exception reaches
            // the caller.
            if (!RunningUser.IsAdmin)
            {
                Log.Info("Can not mark file " + _filePath + " to be deleted at next reboot because user does not have admin rights.");
                return;
            }

            MarkFileToBeDeleted(_filePath);
            Log.Info("Marking file " + _filePath + " to be deleted at next reboot.");
        }

        private void MarkFileToBeDeleted(string filePath)
        {
            // A null new name with DelayUntilReboot asks Windows to delete the file at the next
            // restart; a failure is only logged.
            var success = NativeMethods.MoveFileEx(filePath, null, MoveFileFlags.DelayUntilReboot);
            if (!success)
            {
                Log.Info("Unable to schedule " + filePath + " for deletion");
            }
        }

        /// <summary>
        /// Computed on first read and cached, so later changes to the file do not change this
        /// value.
        /// </summary>
        public string Checksum => _checksum ?? (_checksum = Core.Eulas.Checksum.Sha1(_filePath));
    }
}
