/*
 * Serializable description of one program to launch: path, arguments, working directory, window
 * style, run condition, an optional wait condition, ordering and shim names. Properties map to
 * child elements by default, while Order is written as an attribute and ShimsAsList is not
 * serialized.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.DeploymentScript.SerializationObjects
{
    [XmlType("Program")]
    [PublicAPI]
    public class ProgramObject
    {
        public ProgramObject(string runCondition, string programPath, string args, string workingDirectory,
            ProcessWindowStyle processWindowStyle, int order = 0, string shims = "")
        {
            RunCondition = runCondition;
            Path = programPath;
            Args = args;
            WorkingDirectory = workingDirectory;
            ProcessWindowStyle = processWindowStyle;
            Order = order;
            // Null shims become empty, so Shims is never null after this constructor. The
            // parameterless constructor leaves it null unless the XML supplies it.
            Shims = shims ?? "";
        }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances while reading.
        /// </summary>
        public ProgramObject()
        {
        }

        public string RunCondition { get; set; }
        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
        public string Args { get; set; }
        public string Shims { get; set; }

        public ProcessWindowStyle ProcessWindowStyle { get; set; }

        [XmlAttribute] public int Order { get; set; }

        /// <summary>
        /// Starts empty for every instance and is skipped by the serializer, so reading XML never
        /// fills it.
        /// </summary>
        [XmlIgnore] public List<string> ShimsAsList { get; set; } = new List<string>();

        [XmlElement] public WaitConditionObject WaitCondition { get; set; }
    }
}
