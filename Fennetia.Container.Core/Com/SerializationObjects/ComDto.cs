/*
 * Maps a COM XML element for XmlSerializer, holding wrapped lists of out-of-process servers and
 * COM+ apps plus an Enabled attribute.
 */
using System.Xml.Serialization;

namespace Fennetia.Container.Core.Com.SerializationObjects
{
    [XmlType("COM")]
    public class ComDto
    {
        [XmlArray("OutOfProcServers")]
        [XmlArrayItem("OutOfProcServer")]
        public OutOfProcServer[] OutOfProcServers { get; set; }

        [XmlArray("COMPlusApps")]
        [XmlArrayItem("COMPlusApp")]
        public ComPlusAppDto[] ComPlusApps { get; set; }

        /// <summary>
        /// Defaults to true, so a COM element without this attribute deserializes as enabled.
        /// </summary>
        [XmlAttribute("Enabled")]
        public bool Enabled { get; set; } = true;
    }
}
