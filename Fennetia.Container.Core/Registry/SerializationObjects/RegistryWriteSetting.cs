/*
 * XML-serialisable registry write entry, emitted as a Write element, that adds a Value element to
 * the inherited key and value names.
 */
namespace Fennetia.Container.Core.Registry.SerializationObjects
{
    [System.Xml.Serialization.XmlType("Write")]
    public class RegistryWriteSetting : RegistrySetting
    {
        [System.Xml.Serialization.XmlElement("Value")]
        [ExpandVariables]
        public RegistryValue RegistryValue { get; set; } = new RegistryValue();

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; this one leaves RegistryValue as a new
        /// empty instance.
        /// </summary>
        public RegistryWriteSetting()
        {
        }

        public RegistryWriteSetting(
            RegistryValue registryValue,
            string keyName,
            string valueName)
        {
            RegistryValue = registryValue;
            KeyName = keyName;
            ValueName = valueName;
        }

        [JetBrains.Annotations.PublicAPI]
        public RegistryWriteSetting Clone()
        {
            // The copy gets its own cloned RegistryValue and shares only the immutable name
            // strings.
            return new RegistryWriteSetting(RegistryValue.Clone(), KeyName, ValueName);
        }
    }
}
