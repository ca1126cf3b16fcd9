/*
 * Wraps a package file that must stay out of the deployed directory. Copying only logs a debug
 * message, while deleting, moving and the name and path queries pass straight to the inner
 * PackageFile.
 */
namespace Fennetia.Container.Core
{
    public class ExcludedFile : IPackageFile
    {
        private readonly PackageFile _packageFileImplementation;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ExcludedFile");

        public string Checksum => _packageFileImplementation.Checksum;

        public ExcludedFile(string filePath)
        {
            // The file's own parent folder serves as its package directory.
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
        }

        public IPackageFile ChangeFolder(string outputDirectory)
        {
            // The output directory is ignored and the inner file is returned unwrapped, so the
            // result no longer skips copying.
            return _packageFileImplementation;
        }

        public void CopyTo(string destinationFolder)
        {
            Log.Debug("The file " + _packageFileImplementation.FilePath() + " is excluded and not being copied to the deployed directory.");
        }

        public void Delete()
        {
            _packageFileImplementation.Delete();
        }

        public void DeleteOnReboot()
        {
            _packageFileImplementation.DeleteOnReboot();
        }

        public IPackageFile MoveTo(string destinationFolder)
        {
            return _packageFileImplementation.MoveTo(destinationFolder);
        }

        public string FileName()
        {
            return _packageFileImplementation.FileName();
        }

        public string FilePath()
        {
            return _packageFileImplementation.FilePath();
        }
    }
}
