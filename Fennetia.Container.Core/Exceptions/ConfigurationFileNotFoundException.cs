/*
 * Exception for a missing configuration file; it carries the file's ConfigurationType and path
 * beside the message.
 */
using System;

namespace Fennetia.Container.Core.Exceptions
{
    [Serializable]
    public class ConfigurationFileNotFoundException : Exception
    {
        public ConfigurationFileNotFoundException(ConfigurationType configurationType, string filePath, string message)
            : base(message)
        {
            ConfigurationType = configurationType;
            FilePath = filePath;
        }

        /// <summary>
        /// The same enum that keys the Errors code tables.
        /// </summary>
        public ConfigurationType ConfigurationType { get; }

        public string FilePath { get; }
    }
}
