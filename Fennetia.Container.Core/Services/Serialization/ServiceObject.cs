using System.Xml.Serialization;

namespace Fennetia.Container.Core.Services.Serialization
{
    /// <summary>
    /// Services.xml: &lt;Services&gt; with one &lt;Service&gt; per Windows service of the package.
    /// </summary>
    [XmlType("Services")]
    public class ServicesObject
    {
        [XmlElement("Service")]
        public ServiceObject[] Services { get; set; }
    }

    [XmlType("Service")]
    public class ServiceObject
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The executable with its arguments, e.g. "%DefaultDir%\svc.exe" -service.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// auto, delayed-auto, demand or disabled.
        /// </summary>
        public string StartupType { get; set; }

        public bool StartOnDeploy { get; set; }

        /// <summary>
        /// LocalSystem, NT Authority\LocalService, NT Authority\NetworkService or NT SERVICE\&lt;Name&gt;.
        /// </summary>
        public string Username { get; set; }

        [XmlArrayItem("Dependency")]
        public string[] Dependencies { get; set; }

        [XmlArrayItem("Privilege")]
        public string[] RequiredPrivileges { get; set; }

        /// <summary>
        /// Rights granted to the service's account, e.g. SeServiceLogonRight.
        /// </summary>
        [XmlArrayItem("Privilege")]
        public string[] UserPrivileges { get; set; }

        /// <summary>
        /// none, unrestricted or restricted.
        /// </summary>
        public string ServiceIsolation { get; set; }

        public RecoveryObject Recovery { get; set; }

        [XmlArrayItem("RunCondition")]
        public string[] RunConditions { get; set; }
    }

    public class RecoveryObject
    {
        [XmlArrayItem("Action")]
        public RecoveryActionObject[] Actions { get; set; }

        /// <summary>
        /// Seconds without failure after which the failure count is reset.
        /// </summary>
        public int Reset { get; set; }

        public string Command { get; set; }
        public string RebootMessage { get; set; }
    }

    public class RecoveryActionObject
    {
        /// <summary>
        /// restart, run, reboot or none.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// Milliseconds before the action is taken.
        /// </summary>
        [XmlAttribute]
        public int Delay { get; set; }
    }
}
