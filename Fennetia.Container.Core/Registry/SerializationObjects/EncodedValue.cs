/*
 * Wraps an XmlEncodableValue so XmlSerializer reads and writes its raw text and IsEncoded flag,
 * while code uses the Value property.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Fennetia.Container.Core.Utilities.Xml;

namespace Fennetia.Container.Core.Registry.SerializationObjects
{
    public class EncodedValue
    {
        private XmlEncodableValue _encodedValue = new XmlEncodableValue();

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; the text and flag setters then fill
        /// the wrapper created by the field initializer.
        /// </summary>
        public EncodedValue()
        {
        }

        public EncodedValue(string value)
        {
            Value = value;
        }

        [XmlIgnore]
        public string Value
        {
            get
            {
                return _encodedValue.Value;
            }
            // Replaces the whole wrapper, whereas the serializer-facing setters change it in
            // place.
            private set
            {
                _encodedValue = new XmlEncodableValue(value);
            }
        }
        
        [XmlText]
        public string XmlCompatibleValue
        {
            get
            {
                return _encodedValue.XmlCompatibleValue;
            }
            set
            {
                _encodedValue.XmlCompatibleValue = value;
            }
        }

        /// <summary>
        /// With DefaultValue(false), XmlSerializer leaves out the IsEncoded element when it is
        /// false.
        /// </summary>
        [XmlElement]
        [DefaultValue(false)]
        public bool IsEncoded
        {
            get
            {
                return _encodedValue.IsEncoded;
            }
            set
            {
                _encodedValue.IsEncoded = value;
            }
        }
    }
}
