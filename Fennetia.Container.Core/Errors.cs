/*
 * Translates exceptions into the negative integer codes the program reports. Two lookup tables
 * cover configuration files that are missing or invalid, keyed by configuration type, and other
 * exception kinds get fixed codes.
 */
using System;
using System.Collections.Immutable;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Services;
using Fennetia.Container.Core.UsageReporting;
using ConfigurationType = Fennetia.Container.Core.Exceptions.ConfigurationType;

namespace Fennetia.Container.Core
{
    public static class Errors
    {
        /// <summary>
        /// Map does not consult this; it is a separate code for a missing configuration file.
        /// </summary>
        public static int MissingConfigFileErrorCode => -15;
        public static readonly ImmutableDictionary<ConfigurationType, int> MissingConfigurationFilesErrorCodes = ImmutableDictionary.Create<ConfigurationType, int>()
            .Add(ConfigurationType.Metadata, -2)
            .Add(ConfigurationType.Programs, -3)
            .Add(ConfigurationType.Shortcuts, -4)
            .Add(ConfigurationType.EnvironmentVariables, -5)
            .Add(ConfigurationType.AppRegistry, -6)
            .Add(ConfigurationType.FileAssociations, -7)
            .Add(ConfigurationType.Eula, -16);

        public static readonly ImmutableDictionary<ConfigurationType, int> InvalidConfigurationFilesErrorCodes = ImmutableDictionary.Create<ConfigurationType, int>()
            .Add(ConfigurationType.Metadata, -8)
            .Add(ConfigurationType.Programs, -9)
            .Add(ConfigurationType.Shortcuts, -10)
            .Add(ConfigurationType.EnvironmentVariables, -11)
            .Add(ConfigurationType.AppRegistry, -12)
            .Add(ConfigurationType.FileAssociations, -13)
            .Add(ConfigurationType.DeploymentScript, -23)
            .Add(ConfigurationType.ComDeployment, -20)
            .Add(ConfigurationType.ComRegistryKeys, -21)
            .Add(ConfigurationType.ServicesScript, -22);

        public const int EulaNotAccepted = -17;
        public const int InvalidLicenseException = -25;

        /// <summary>
        /// The tests run in the order written, the first match wins, and anything unmatched gives
        /// -1. Configuration exceptions index their table by ConfigurationType. A type absent from
        /// that table makes the indexer throw KeyNotFoundException, for example Eula in the invalid
        /// table or DeploymentScript in the missing one.
        /// </summary>
        public static int Map(Exception exception)
        {
            if (exception is ConfigurationFileNotFoundException)
            {
                var exceptionAsConfigFileNotFoundException = exception as ConfigurationFileNotFoundException;
                return MissingConfigurationFilesErrorCodes[exceptionAsConfigFileNotFoundException.ConfigurationType];
            }

            if (exception is InvalidConfigurationFileException)
            {
                var exceptionAsInvalidConfigFileException = exception as InvalidConfigurationFileException;
                return InvalidConfigurationFilesErrorCodes[exceptionAsInvalidConfigFileException.ConfigurationType];
            }

            if (exception is DeploymentScript.RunProgramException)
            {
                return -14;
            }

            if (exception is InvalidUsageTokenFileException)
            {
                return -18;
            }

            if (exception is UsageReportingException)
            {
                return -19;
            }

            // This shares -22 with an invalid ServicesScript configuration file, so the code alone
            // does not tell the two apart.
            if (exception is InvalidServiceException)
            {
                return -22;
            }

            if (exception is InvalidPackageException)
            {
                return -24;
            }

            if (exception is InvalidLicenceException || 
                exception is AggregateInvalidLicenceException)
            {
                return Errors.InvalidLicenseException;
            }

            return -1;
        }
    }
}
