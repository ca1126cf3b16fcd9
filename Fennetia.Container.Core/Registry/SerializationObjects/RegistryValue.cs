/*
 * XML form of a single registry value: element text that may be encoded, an xsi:nil attribute that
 * tells null from empty, an IsEncoded child element and a ValueType attribute naming a
 * RegistryValueKind. Code works with Value and ValueKind, while XmlSerializer uses
 * XmlCompatibleValue, Nil, IsEncoded and ValueKindString.
 */
using System;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Win32;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Registry.SerializationObjects
{
    [PublicAPI]
    public class RegistryValue
    {
        private XmlEncodableValue _xmlEncodableValue = new XmlEncodableValue();

        public RegistryValue()
        {
        }

        /// <summary>
        /// Used only by Clone, to adopt an already built wrapper without re-encoding its text.
        /// </summary>
        private RegistryValue(XmlEncodableValue xmlEncodableValue, RegistryValueKind valueKind)
        {
            _xmlEncodableValue = xmlEncodableValue;
            ValueKind = valueKind;
        }

        public RegistryValue(string value, RegistryValueKind valueKind)
        {
            Value = value;
            ValueKind = valueKind;
        }

        [System.Xml.Serialization.XmlIgnore]
        [ExpandVariables]
        public string Value
        {
            get
            {
                // Nil takes precedence over the stored text, so Value reads null whenever Nil is
                // true, even if the XML carried text.
                return Nil ? null : _xmlEncodableValue.Value;
            }
            set
            {
                string correctedValue = value;
                // Null is stored as empty text and marked by Nil. Assigning a non-null value later
                // clears Nil.
                Nil = value == null;
                if (Nil)
                {
                    correctedValue = string.Empty;
                }
                
                _xmlEncodableValue = new XmlEncodableValue(correctedValue);
            }
        }
        
        [System.Xml.Serialization.XmlText]
        public string XmlCompatibleValue
        {
            get
            {
                return _xmlEncodableValue.XmlCompatibleValue;
            }
            set
            {
                // Changes the current wrapper in place, so deserialization fills the wrapper
                // created by the field initializer.
                _xmlEncodableValue.XmlCompatibleValue = value;
            }
        }

        /// <summary>
        /// Serialized as nil in the XML Schema instance namespace, i.e. the standard xsi:nil
        /// attribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("nil", Namespace="http://www.w3.org/2001/XMLSchema-instance")]
        public bool Nil { get; set; }

        [System.Xml.Serialization.XmlElement]
        [System.ComponentModel.DefaultValue(false)]
        public bool IsEncoded
        {
            get
            {
                return _xmlEncodableValue.IsEncoded;
            }
            set
            {
                _xmlEncodableValue.IsEncoded = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        [UsedImplicitly]
        public RegistryValueKind ValueKind { get; set; }

        [System.Xml.Serialization.XmlAttribute("ValueType")]
        public string ValueKindString
        {
            get
            {
                return ValueKind.ToString();
            }
            set
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException on unknown names;
                // "DWord" and the numeric text "4" both give DWord, while "dword" fails.
                ValueKind =
                    (RegistryValueKind)
                    Enum.Parse(typeof (RegistryValueKind), value);
            }
        }

        public RegistryValue Clone()
        {
            // The clone gets its own wrapper, so changing its text leaves this value alone.
            return new RegistryValue(new XmlEncodableValue { XmlCompatibleValue = XmlCompatibleValue, IsEncoded = IsEncoded }, ValueKind) { Nil = Nil };
        }
    }
}
