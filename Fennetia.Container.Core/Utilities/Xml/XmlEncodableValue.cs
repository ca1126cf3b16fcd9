/*
 * Holds a string so XmlSerializer can write it even when it has characters XML text cannot carry:
 * such strings are stored as Base64 of their UTF-8 bytes and flagged with IsEncoded, and Value
 * decodes them again on read.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Fennetia.Container.Core.Utilities.Xml
{
    public class XmlEncodableValue
    {
        /// <summary>
        /// Parameterless constructor for XmlSerializer, which then sets XmlCompatibleValue and
        /// IsEncoded from the XML.
        /// </summary>
        public XmlEncodableValue()
        {
            XmlCompatibleValue = string.Empty;
        }

        public XmlEncodableValue(string value)
        {
            Value = value;
        }

        [XmlIgnore]
        public string Value
        {
            get { return GetUnencodedValueFromValue(XmlCompatibleValue); }
            private set
            {
                SetXmlCompatibleValueFromUnencodedValue(value);
            }
        }

        private void SetXmlCompatibleValueFromUnencodedValue(string unencodedValue)
        {
            // E.g. "a" followed by U+0001 becomes "YQE=" with IsEncoded true; plain text is stored
            // as is and IsEncoded keeps its default false. A null value makes Any throw
            // ArgumentNullException.
            if (ContainsUnsupportedXmlCharacters(unencodedValue))
            {
                XmlCompatibleValue = GetEncodedValue(unencodedValue);
                IsEncoded = true;
            }
            else
            {
                XmlCompatibleValue = unencodedValue;
            }
        }

        private string GetUnencodedValueFromValue(string xmlCompatibleValue)
        {
            // When IsEncoded is true the stored text must be valid Base64, or
            // Convert.FromBase64String throws FormatException.
            return IsEncoded ? GetDecodedValue(xmlCompatibleValue) : xmlCompatibleValue;
        }

        private bool ContainsUnsupportedXmlCharacters(string unencodedValue)
        {
            return unencodedValue
                .Any(character => !HasXmlSupport(character));
        }

        private bool HasXmlSupport(char character)
        {
            return XmlCompatibility.IsCompatible(character);
        }

        [XmlElement("Value")]
        public string XmlCompatibleValue { get; set; }

        public bool IsEncoded { get; set; }

        private string GetEncodedValue(string unencodedValue)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(unencodedValue));
        }

        private string GetDecodedValue(string encodedValue)
        {
            byte[] decodedBytes = Convert.FromBase64String(encodedValue);
            return Encoding.UTF8.GetString(decodedBytes);
        }
    }
}
