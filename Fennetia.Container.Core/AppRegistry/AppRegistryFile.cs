using System;
using System.IO;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.AppRegistry
{
    /// <summary>
    /// AppRegistry.xml: the registry writes of the application, in the registry operations format.
    /// Its last write time tells whether it changed since the writes were last made.
    /// </summary>
    public class AppRegistryFile
    {
        private readonly string _filePath;

        public AppRegistryFile(string filePath)
        {
            _filePath = filePath;
        }

        public bool IsModifiedAfter(DateTime utcDate)
        {
            return File.GetLastWriteTimeUtc(_filePath) > utcDate;
        }

        /// <summary>
        /// Marks the file as changed now, so the next run writes its keys again.
        /// </summary>
        public void UpdateLastModifiedDate()
        {
            File.SetLastWriteTimeUtc(_filePath, DateTime.UtcNow);
        }

        public ValidationResult Validate()
        {
            if (!File.Exists(_filePath))
            {
                return ValidationResult.Failure($"App registry file {_filePath} is not found.", Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.AppRegistry]);
            }

            try
            {
                RegistryOperations.FromXml(_filePath, ConfigurationType.AppRegistry);
                return ValidationResult.Success;
            }
            catch (InvalidConfigurationFileException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.AppRegistry]);
            }
        }

        internal void Write(IVariableExpander expander)
        {
            RegistryOperations.FromXml(_filePath, ConfigurationType.AppRegistry).Execute(expander);
        }
    }

    /// <summary>
    /// What a run does with the app registry: write it the first time, write it again after the file
    /// changed, or nothing. Writing records the time under the package key.
    /// </summary>
    public class AppRegistryStrategy
    {
        public static readonly AppRegistryStrategy NoChange = new AppRegistryStrategy(() => { });

        private readonly Action _action;

        private AppRegistryStrategy(Action action)
        {
            _action = action;
        }

        public static AppRegistryStrategy FirstTime(AppRegistryFile file, IVariableExpander expander)
        {
            return new AppRegistryStrategy(() => Write(file, expander));
        }

        /// <summary>
        /// The keys written from the earlier file, under the package key's HKCU and HKLM, go first.
        /// </summary>
        public static AppRegistryStrategy Upgrade(AppRegistryFile file, IVariableExpander expander)
        {
            return new AppRegistryStrategy(() =>
            {
                Key.Create(expander.Expand(AppRegistry.RootKey + "\\HKCU")).Delete();
                Key.Create(expander.Expand(AppRegistry.RootKey + "\\HKLM")).Delete();
                Write(file, expander);
            });
        }

        private static void Write(AppRegistryFile file, IVariableExpander expander)
        {
            file.Write(expander);
            Key.Create(expander.Expand(AppRegistry.RootKey))
                .Write(Value.Create(Microsoft.Win32.RegistryValueKind.String, DateTime.UtcNow.ToString("o"), AppRegistry.LastModifiedDateValueName));
        }

        public void Execute()
        {
            _action();
        }
    }
}
