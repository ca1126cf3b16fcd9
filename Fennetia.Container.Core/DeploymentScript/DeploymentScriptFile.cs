/*
 * DeploymentScript wraps the deserialized object and replaces null program lists with empty ones.
 * DeploymentScriptFile reads and parses the XML at every DeploymentScript() call, turning a
 * missing file into an empty script and XML or serializer errors into
 * InvalidConfigurationFileException. Validate runs that parse and turns the exception into a
 * failure result with the DeploymentScript error code. Every IPackageFile member forwards to a
 * PackageFile built over the file's directory and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.DeploymentScript.SerializationObjects;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.DeploymentScript
{
    /// <summary>
    /// The programs a package runs before and after it is installed or uninstalled.
    /// </summary>
    public class DeploymentScript
    {
        private readonly DeploymentScriptObject _script;

        public DeploymentScript(DeploymentScriptObject script)
        {
            _script = script;
        }

        /// <summary>
        /// A null list from the object becomes an empty sequence, so callers can enumerate each
        /// stage without a null check.
        /// </summary>
        public IEnumerable<Program> PreInstallationPrograms => _script.PreInstallationPrograms() ?? Enumerable.Empty<Program>();
        public IEnumerable<Program> PostInstallationPrograms => _script.PostInstallationPrograms() ?? Enumerable.Empty<Program>();
        public IEnumerable<Program> PreUninstallationPrograms => _script.PreUninstallationPrograms() ?? Enumerable.Empty<Program>();
        public IEnumerable<Program> PostUninstallationPrograms => _script.PostUninstallationPrograms() ?? Enumerable.Empty<Program>();
    }

    /// <summary>
    /// DeploymentScript.xml, read with the serialization objects beside it. Other file operations go
    /// to a PackageFile over the same path.
    /// </summary>
    public class DeploymentScriptFile : IPackageFile
    {
        public const string Name = "DeploymentScript.xml";
        private readonly string _filePath;
        private readonly PackageFile _packageFileImplementation;

        public DeploymentScriptFile(string filePath)
        {
            _filePath = filePath;
            // The folder handed to PackageFile is derived from the same path, so both members
            // refer to one file.
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
        }

        /// <summary>
        /// A missing file is a script with no programs; a file that does not parse throws
        /// InvalidConfigurationFileException.
        /// </summary>
        public DeploymentScript DeploymentScript()
        {
            // LongPathFile checks existence through the long-path API, so paths past the usual
            // length limit are still found.
            if (!LongPathFile.Exists(_filePath))
            {
                return new DeploymentScript(new DeploymentScriptObject());
            }

            try
            {
                // Nothing is cached; each call deserializes the file again.
                return new DeploymentScript(_filePath.DeserializeFromFile<DeploymentScriptObject>());
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException)
            {
                // Only XmlException and InvalidOperationException are wrapped, with the original
                // as inner exception; any other exception, such as an I/O error, passes through
                // unchanged.
                throw new InvalidConfigurationFileException(ConfigurationType.DeploymentScript, _filePath, $"Deployment script {_filePath} contains invalid xml", e);
            }
        }

        public ValidationResult Validate()
        {
            try
            {
                // Parsed only for its exception; a missing file validates as success because it
                // reads as an empty script.
                DeploymentScript();
                return ValidationResult.Success;
            }
            catch (InvalidConfigurationFileException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.DeploymentScript]);
            }
        }

        public IPackageFile ChangeFolder(string outputDirectory) => _packageFileImplementation.ChangeFolder(outputDirectory);
        public void CopyTo(string destinationFolder) => _packageFileImplementation.CopyTo(destinationFolder);
        public void Delete() => _packageFileImplementation.Delete();
        public void DeleteOnReboot() => _packageFileImplementation.DeleteOnReboot();
        public IPackageFile MoveTo(string destinationFolder) => _packageFileImplementation.MoveTo(destinationFolder);
        public string FileName() => _packageFileImplementation.FileName();
        public string FilePath() => _packageFileImplementation.FilePath();
        /// <summary>
        /// Checksum also comes from the forwarded PackageFile rather than from this class.
        /// </summary>
        public string Checksum => _packageFileImplementation.Checksum;
    }
}
