using System.Xml.Serialization;

namespace Fennetia.Container.Core.DeploymentScript.SerializationObjects
{
    /// <summary>
    /// &lt;WaitCondition Timeout="30000"/&gt;: milliseconds to wait for the program to exit; without
    /// the attribute it is waited for until it exits.
    /// </summary>
    public class WaitConditionObject
    {
        [XmlAttribute]
        public int Timeout { get; set; } = -1;
    }
}
