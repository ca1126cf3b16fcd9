/*
 * Plain classes shaped for XmlSerializer that describe COM+ applications as a tree of components,
 * interfaces and methods, each carrying named properties, plus type library entries and an
 * out-of-process server path.
 */
using System;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Com.SerializationObjects
{
    [PublicAPI]
    public class ComPlusAppDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// XmlArrayItem makes each array a wrapper element with one Property child per item; the
        /// other arrays follow the same pattern.
        /// </summary>
        [XmlArrayItem("Property")]
        public PropertyDto[] Properties { get; set; }
        [XmlArrayItem("Component")]
        public ComPlusComponentDto[] Components { get; set; }
    }

    [PublicAPI]
    public class ComPlusComponentDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [XmlArrayItem("Property")]
        public PropertyDto[] Properties { get; set; }
        [XmlArrayItem("TypeLib")]
        public TypeLibDto[] TypeLibs { get; set; }
        [XmlArrayItem("Interface")]
        public ComPlusInterfaceDto[] Interfaces { get; set; }
    }

    [PublicAPI]
    public class ComPlusInterfaceDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        [XmlArrayItem("Property")]
        public PropertyDto[] Properties { get; set; }
        [XmlArrayItem("Method")]
        public ComPlusMethodDto[] Methods { get; set; }
    }

    [PublicAPI]
    public class ComPlusMethodDto
    {
        /// <summary>
        /// Nullable, so a method entry need not carry an id.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; }
        [XmlArrayItem("Property")]
        public PropertyDto[] Properties { get; set; }
    }

    public class PropertyDto
    {
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// IsNullable makes a null Value serialize as an empty element marked xsi:nil instead of
        /// being left out.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public PropertyValueDto Value { get; set; }
    }

    public class PropertyValueDto
    {
        /// <summary>
        /// The type is written as an attribute and the value as the element's text, which defaults
        /// to empty instead of null.
        /// </summary>
        [XmlAttribute]
        public PropertyValueType Type { get; set; }
        [XmlText]
        public string Value { get; set; } = String.Empty;
    }

    [PublicAPI]
    public class TypeLibDto
    {
        public string Id { get; set; }
        public string FilePath { get; set; }
    }

    public class OutOfProcServer
    {
        /// <summary>
        /// The command line is read and written as a Path element.
        /// </summary>
        [XmlElement("Path"), ExpandVariables]
        public string CommandLine { get; set; }
    }
}
