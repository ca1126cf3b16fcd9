/*
 * Exception for a configuration file that cannot be read as expected; it keeps the file's
 * ConfigurationType, its path and any inner exception.
 */
using System;

namespace Fennetia.Container.Core.Exceptions
{
    [Serializable]
    public class InvalidConfigurationFileException : Exception
    {
        /// <summary>
        /// innerException defaults to null for failures raised without an underlying exception.
        /// </summary>
        public InvalidConfigurationFileException(ConfigurationType configurationType, string filePath, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ConfigurationType = configurationType;
            FilePath = filePath;
        }

        public ConfigurationType ConfigurationType { get; }

        public string FilePath { get; }
    }
}
