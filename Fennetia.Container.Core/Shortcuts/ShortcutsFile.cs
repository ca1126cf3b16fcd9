/*
 * Reads the package's shortcuts file into Shortcut objects and reports whether it is valid. Unlike
 * a missing services file, a missing file here is an error: Shortcuts throws
 * ConfigurationFileNotFoundException, and malformed XML becomes InvalidConfigurationFileException.
 * Validate parses the whole file and maps those two exceptions to the missing or invalid shortcuts
 * error codes. Other file operations pass to a PackageFile over the same path, and the
 * serialization types map one Shortcut element per link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Shortcuts
{
    /// <summary>
    /// Shortcuts.xml: &lt;Shortcuts&gt; with one &lt;Shortcut&gt; per link. Other file operations go to
    /// a PackageFile over the same path.
    /// </summary>
    public class ShortcutsFile : IPackageFile
    {
        public const string Name = "Shortcuts.xml";
        private readonly string _filePath;
        private readonly PackageFile _packageFileImplementation;

        public ShortcutsFile(string filePath)
        {
            _filePath = filePath;
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
        }

        public IEnumerable<Shortcut> Shortcuts()
        {
            if (!LongPathFile.Exists(_filePath))
            {
                throw new ConfigurationFileNotFoundException(ConfigurationType.Shortcuts, _filePath, $"Shortcuts file {_filePath} is not found.");
            }

            try
            {
                // A root with no Shortcut elements gives an empty list. ToList parses everything
                // here, so errors are thrown before the method returns.
                return (_filePath.DeserializeFromFile<ShortcutsObject>().Shortcuts ?? new ShortcutObject[0])
                    .Select(s => new Shortcut(s.Name, s.Location, s.Target, s.Arguments, s.WorkingDirectory, s.Icon, s.Description))
                    .ToList();
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException)
            {
                // Only XmlException and InvalidOperationException are wrapped; other exceptions
                // pass through to the caller.
                throw new InvalidConfigurationFileException(ConfigurationType.Shortcuts, _filePath, $"Shortcuts file {_filePath} contains invalid xml", e);
            }
        }

        public ValidationResult Validate()
        {
            try
            {
                // Called only for its exceptions, so the parsed shortcuts are discarded.
                // Exceptions other than the two caught below propagate out of Validate.
                Shortcuts();
                return ValidationResult.Success;
            }
            catch (ConfigurationFileNotFoundException e)
            {
                return ValidationResult.Failure(e.Message, Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Shortcuts]);
            }
            catch (InvalidConfigurationFileException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Shortcuts]);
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

    [XmlType("Shortcuts")]
    public class ShortcutsObject
    {
        /// <summary>
        /// XmlElement makes each Shortcut a direct child of the root, with no wrapping array
        /// element.
        /// </summary>
        [XmlElement("Shortcut")]
        public ShortcutObject[] Shortcuts { get; set; }
    }

    [XmlType("Shortcut")]
    public class ShortcutObject
    {
        /// <summary>
        /// Each field is read from a child element of the same name. An absent element stays null,
        /// and Shortcut handles a null location, arguments, working directory, description and
        /// icon.
        /// </summary>
        public string Name { get; set; }
        public string Location { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
    }
}
