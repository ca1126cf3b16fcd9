/*
 * Maps the RegistryOperations XML element: each Write child becomes a RegistryWriteSetting, and
 * Includes names further files that RegistryOperations.FromXml loads.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Fennetia.Container.Core.Registry.SerializationObjects
{
    [XmlType("RegistryOperations")]
    public class RegistryOperationsObject
    {
        public RegistryOperationsObject(params RegistryWriteSetting[] registryOperations)
        {
            RegistryOperations = registryOperations;
        }

        /// <summary>
        /// Starts with an empty Write array and an empty Includes list rather than null.
        /// </summary>
        public RegistryOperationsObject()
            :this(new RegistryWriteSetting[0])
        {
        }
        [XmlElement("Write")]
        public RegistryWriteSetting[] RegistryOperations { get; set; }

        [XmlArray("Includes")]
        [XmlArrayItem("Include")]
        public List<string> Includes { get; set; } = new List<string>();
    }
}
