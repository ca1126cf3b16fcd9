/*
 * Reads FileAssociations.xml into registry write entries, with a missing file giving none.
 * Validate runs that read and turns an InvalidConfigurationFileException into a failure with the
 * FileAssociations code. Every IPackageFile member forwards to a PackageFile built over the same
 * path.
 */
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.FileAssociations
{
    /// <summary>
    /// FileAssociations.xml: the registry writes that associate file types with the package's
    /// programs, in the registry operations format. Other file operations go to a PackageFile over
    /// the same path.
    /// </summary>
    public class FileAssociationsFile : IPackageFile
    {
        public const string Name = "FileAssociations.xml";
        private readonly string _filePath;
        private readonly PackageFile _packageFileImplementation;

        public FileAssociationsFile(string filePath)
        {
            _filePath = filePath;
            // The folder handed to PackageFile is derived from the same path.
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
        }

        /// <summary>
        /// None when the file does not exist.
        /// </summary>
        public IEnumerable<RegistryWriteEntry> FileAssociationsKeys()
        {
            // Each call parses the file again, and ToList evaluates the entries now into a
            // separate list.
            return LongPathFile.Exists(_filePath)
                ? RegistryOperations.FromXml(_filePath, ConfigurationType.FileAssociations).WriteEntries.ToList()
                : Enumerable.Empty<RegistryWriteEntry>();
        }

        public ValidationResult Validate()
        {
            try
            {
                // Runs only for its exception; the entries are discarded, and a missing file
                // passes.
                FileAssociationsKeys();
                return ValidationResult.Success;
            }
            catch (InvalidConfigurationFileException e)
            {
                // Only InvalidConfigurationFileException becomes a failure; any other exception
                // propagates.
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.FileAssociations]);
            }
        }

        public IPackageFile ChangeFolder(string outputDirectory) => _packageFileImplementation.ChangeFolder(outputDirectory);
        public void CopyTo(string destinationFolder) => _packageFileImplementation.CopyTo(destinationFolder);
        public void Delete() => _packageFileImplementation.Delete();
        public void DeleteOnReboot() => _packageFileImplementation.DeleteOnReboot();
        public IPackageFile MoveTo(string destinationFolder) => _packageFileImplementation.MoveTo(destinationFolder);
        public string FileName() => _packageFileImplementation.FileName();
        public string FilePath() => _packageFileImplementation.FilePath();
        public string Checksum => _packageFileImplementation.Checksum;
    }
}
