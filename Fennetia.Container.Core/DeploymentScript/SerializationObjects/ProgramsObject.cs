/*
 * XML wrapper for a list of programs, where each Program element sits directly under Programs with
 * no extra array element.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Fennetia.Container.Core.DeploymentScript.SerializationObjects
{
    [XmlType("Programs")]
    public class ProgramsObject
    {
        public ProgramsObject(params ProgramObject[] programObjects)
        {
            ProgramObjects = programObjects;
        }

        /// <summary>
        /// The parameterless form gives an empty array rather than null.
        /// </summary>
        public ProgramsObject() : this(new ProgramObject[] {})
        {
        }

        [XmlElement("Program")] public ProgramObject[] ProgramObjects { get; set; }
    }
}
