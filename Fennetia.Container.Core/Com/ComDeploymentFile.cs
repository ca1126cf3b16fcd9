/*
 * Reads the package's COM deployment XML file and turns it into deployable objects. The file is
 * deserialized once into a cached DTO; its out-of-process server command lines become ComServer
 * objects after every executable is checked for existence and virtualisation, and its COM+ app
 * entries are mapped and validated one by one. Any problem surfaces as
 * InvalidConfigurationFileException carrying the file path, which Validate turns into a failed
 * ValidationResult. IPackageFile operations are delegated to a PackageFile built from the file's
 * directory and path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.Com.SerializationObjects;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Com
{
    public class ComDeploymentFile : IPackageFile
    {
        public static string Name => "ComDeployment.xml";
        private readonly string _filePath;
        private readonly IPackageFile _packageFileImplementation;
        private ComDto _dto;
        private readonly ComPlusAppMapper _appMapper;

        public ComDeploymentFile(string filePath)
        {
            _packageFileImplementation = new PackageFile(filePath.GetDirectoryForLongPathFile(), filePath);
            _filePath = filePath;
            _appMapper = new ComPlusAppMapper(_filePath);
        }

        public bool Exists => LongPathFile.Exists(_filePath);

        /// <summary>
        /// Yields nothing when the file is absent, deployment is disabled, or no out-of-process
        /// servers are listed; otherwise one missing or invalid executable fails the whole call.
        /// </summary>
        internal IEnumerable<ComServer> ComServers(IVariableExpander expander)
        {
            if (!Exists)
            {
                return Enumerable.Empty<ComServer>();
            }
            var config = ComDto();
            if (!config.Enabled || config.OutOfProcServers == null)
            {
                return Enumerable.Empty<ComServer>();
            }
            // Materialised so the existence check, the validity check and the final projection all
            // use the same objects.
            var comServerExecutables = config.OutOfProcServers.Select(c => new ComServerExecutable(new CommandLine(c.CommandLine))).ToList();

            if (comServerExecutables.Any(c => !c.Exists(expander)))
            {
                // The message lists every missing executable, not just the first found.
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _filePath,
                    $"The COM deployment file contains the following exes that don't exist:{Environment.NewLine}{string.Join(Environment.NewLine, comServerExecutables.Where(c=> !c.Exists(expander)).Select(c=>c.Executable(expander)))}");
            }
            // Runs only after all executables exist, so the message lists invalid servers among
            // existing files.
            if (comServerExecutables.Any(c => !c.Validate(expander).IsValid))
            {
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _filePath,
                    $"The COM deployment file contains the following exes that are not valid com servers:{Environment.NewLine}{string.Join(Environment.NewLine, comServerExecutables.Where(c=> !c.Validate(expander).IsValid).Select(c=>c.Executable(expander)))}");
            }

            // Lazy projection: ComServer(expander) runs, and reads each PE header, only when the
            // caller enumerates the result.
            return comServerExecutables.Select(c => c.ComServer(expander));
        }

        /// <summary>
        /// Unlike ComServers there is no Exists check, so callers must test Exists first, as
        /// Validate does.
        /// </summary>
        internal IEnumerable<ComPlusApp> ComPlusApps(IVariableExpander expander)
        {
            var config = ComDto();
            if (!config.Enabled || config.ComPlusApps == null)
            {
                return Enumerable.Empty<ComPlusApp>();
            }
            var plusApps = new List<ComPlusApp>();
            foreach (var app in config.ComPlusApps)
            {
                var comPlusApp = _appMapper.ComPlusApp(app);
                try
                {
                    // A ComPlusException is rewrapped with the file path; the first invalid app
                    // ends the loop.
                    comPlusApp.Validate(expander);
                }
                catch (ComPlusException e)
                {
                    throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _filePath, e.Message, e);
                }
                plusApps.Add(comPlusApp);
            }

            return plusApps;
        }

        /// <summary>
        /// A missing file counts as valid. Only InvalidConfigurationFileException is caught, so
        /// other exceptions propagate.
        /// </summary>
        public ValidationResult Validate(IVariableExpander expander)
        {
            try
            {
                if (!Exists)
                {
                    return ValidationResult.Success;
                }
                // The result is discarded and never enumerated, so this exercises existence and
                // virtualisation checks but not ComServer construction.
                ComServers(expander);
                ComPlusApps(expander);
                return ValidationResult.Success;
            }
            catch (InvalidConfigurationFileException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComDeployment]);
            }
        }

        /// <summary>
        /// Parses the file without checking Exists.
        /// </summary>
        public bool IsDeploymentEnabled => ComDto().Enabled;

        private ComDto ComDto()
        {
            // Only a successful parse is cached; a failed parse is retried on the next call.
            if (_dto != null)
            {
                return _dto;
            }
            try
            {
                return _dto = XmlConvert.DeserializeFromFile<ComDto>(_filePath);
            }
            catch (System.Xml.XmlException e)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _filePath, "The COM deployment file contains invalid XML", e);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _filePath, "The COM deployment file contains invalid XML", e);
            }
        }

        #region IPackageFile

        public IPackageFile ChangeFolder(string outputDirectory) => _packageFileImplementation.ChangeFolder(outputDirectory);

        public void CopyTo(string destinationFolder) => _packageFileImplementation.CopyTo(destinationFolder);

        public void Delete() => _packageFileImplementation.Delete();

        public void DeleteOnReboot() => _packageFileImplementation.DeleteOnReboot();

        public IPackageFile MoveTo(string destinationFolder) => _packageFileImplementation.MoveTo(destinationFolder);

        public string FileName() => _packageFileImplementation.FileName();

        public string FilePath() => _packageFileImplementation.FilePath();
        public string Checksum => _packageFileImplementation.Checksum;

        #endregion
    }
}
