/*
 * Reads the package's services file into Service objects and validates it. A missing file counts
 * as no services. Malformed XML becomes InvalidServiceException, which Services lets through and
 * Validate turns into a failure with the services error code. The file is read again on each call
 * to Services or Validate. Copy, move, delete and checksum calls pass to the PackageFile built
 * over the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Services.Serialization;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Services
{
    /// <summary>
    /// Services.xml, read with the objects in Serialization and checked with the rules of
    /// ValidationRulesFactory. Other file operations go to a PackageFile over the same path.
    /// </summary>
    public class ServicesFile : IPackageFile
    {
        public const string Name = "Services.xml";
        private readonly string _filePath;
        private readonly PackageFile _packageFileImplementation;

        public ServicesFile(string filePath)
        {
            _filePath = filePath;
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
        }

        /// <summary>
        /// None when the file does not exist.
        /// </summary>
        public IEnumerable<Service> Services()
        {
            // ToList builds the Service list at once, so parse errors surface here rather than
            // when the caller enumerates.
            return ServiceObjects().Select(s => new Service(s)).ToList();
        }

        public ValidationResult Validate()
        {
            try
            {
                // The rules see the raw ServiceObjects, and an absent file gives them an empty
                // array.
                return ValidationRulesFactory.ValidationRules().ValidationResult(ServiceObjects());
            }
            catch (InvalidServiceException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ServicesScript]);
            }
        }

        private ServiceObject[] ServiceObjects()
        {
            if (!LongPathFile.Exists(_filePath))
            {
                return new ServiceObject[0];
            }

            try
            {
                // A root with no Service elements gives a null array, which is mapped to an empty
                // one.
                return _filePath.DeserializeFromFile<ServicesObject>().Services ?? new ServiceObject[0];
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException)
            {
                // Only XmlException and InvalidOperationException are wrapped; other errors pass
                // through unchanged.
                throw new InvalidServiceException($"Services file {_filePath} contains invalid xml", e);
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
