/*
 * Base for XML registry settings that keeps key and value names as EncodedValue elements; the
 * string properties are ignored by the serializer and read or replace those elements.
 */
using System;
using System.Xml.Serialization;

namespace Fennetia.Container.Core.Registry.SerializationObjects
{
    public abstract class RegistrySetting
    {
        [XmlIgnore]
        public string KeyName
        {
            get
            {
                return EncodedKeyName.Value;
            }
            set
            {
                EncodedKeyName = new EncodedValue(value);
            }
        }

        [XmlIgnore]
        public string ValueName
        {
            get
            {
                return EncodedValueName.Value;
            }
            set
            {
                EncodedValueName = new EncodedValue(value);
            }
        }

        /// <summary>
        /// Both names default to empty strings, so KeyName and ValueName read as empty on a new
        /// object.
        /// </summary>
        [XmlElement("KeyName")]
        public EncodedValue EncodedKeyName { get; set; } = new EncodedValue(String.Empty);

        [XmlElement("ValueName")]
        public EncodedValue EncodedValueName { get; set; } = new EncodedValue(string.Empty);
    }
}
