/*
 * XML root of a deployment script, holding an install section and an uninstall section. Helper
 * methods split each section's programs into those run before and those run after the main step,
 * using the PreInstall or PreUninstall flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
namespace Fennetia.Container.Core.DeploymentScript.SerializationObjects
{
    [XmlType("Deployment")]
    public class DeploymentScriptObject
    {
        [XmlElement("Install")]
        public Installation Installation { get; set; }

        [XmlElement("Uninstall")]
        public Uninstallation Uninstallation { get; set; }

        public IEnumerable<Program> PreInstallationPrograms()
        {
            // If Installation, ProgramRoot or the program list is null, the whole chain, including
            // Programs(), short-circuits and the method returns null rather than an empty
            // sequence.
            return Installation
                ?.ProgramRoot
                ?.InstallProgramObjects
                ?.Where(p => p.PreInstall)
                .Programs();
        }

        public IEnumerable<Program> PostInstallationPrograms()
        {
            return Installation
                ?.ProgramRoot
                ?.InstallProgramObjects
                ?.Where(p => !p.PreInstall)
                .Programs();
        }

        public IEnumerable<Program> PreUninstallationPrograms()
        {
            // Uninstall programs are split by PreUninstall. A missing Uninstall element or program
            // root makes this method return null.
            return Uninstallation
                ?.ProgramRoot
                ?.UninstallProgramObjects
                ?.Where(p => p.PreUninstall)
                .Programs();
        }

        public IEnumerable<Program> PostUninstallationPrograms()
        {
            return Uninstallation
                ?.ProgramRoot
                ?.UninstallProgramObjects
                ?.Where(p => !p.PreUninstall)
                .Programs();
        }
    }
}
