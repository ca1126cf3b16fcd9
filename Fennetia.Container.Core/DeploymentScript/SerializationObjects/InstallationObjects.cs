/*
 * Serialization shapes for the install and uninstall program lists, where each Program element
 * carries a flag for the pre stage. ProgramObjectExtensions turns any ProgramObject sequence into
 * Program values sorted by Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Fennetia.Container.Core.DeploymentScript.SerializationObjects
{
    /// <summary>
    /// &lt;Install&gt;&lt;Programs&gt;&lt;Program PreInstall="true"&gt;…
    /// </summary>
    public class Installation
    {
        /// <summary>
        /// Maps the Programs child element to ProgramRoot.
        /// </summary>
        [XmlElement("Programs")]
        public InstallProgramsObject ProgramRoot { get; set; }
    }

    public class InstallProgramsObject
    {
        [XmlElement("Program")]
        public InstallProgramObject[] InstallProgramObjects { get; set; }
    }

    public class InstallProgramObject : ProgramObject
    {
        /// <summary>
        /// An absent attribute reads as false, the bool default.
        /// </summary>
        [XmlAttribute]
        public bool PreInstall { get; set; }
    }

    /// <summary>
    /// &lt;Uninstall&gt;&lt;Programs&gt;&lt;Program PreUninstall="true"&gt;…
    /// </summary>
    public class Uninstallation
    {
        [XmlElement("Programs")]
        public UninstallProgramsObject ProgramRoot { get; set; }
    }

    public class UninstallProgramsObject
    {
        [XmlElement("Program")]
        public UninstallProgramObject[] UninstallProgramObjects { get; set; }
    }

    public class UninstallProgramObject : ProgramObject
    {
        [XmlAttribute]
        public bool PreUninstall { get; set; }
    }

    public static class ProgramObjectExtensions
    {
        /// <summary>
        /// The programs in their Order; one without a wait condition is not waited for, and its
        /// shims are separated by spaces.
        /// </summary>
        public static IEnumerable<Program> Programs(this IEnumerable<ProgramObject> programObjects)
        {
            // OrderBy is stable, so programs with equal Order keep their document order. Splitting
            // with a null separator splits on any whitespace and drops empties, so "a  b" gives
            // ["a","b"], and null Shims stays null. A WaitCondition element without Timeout gives
            // -1. ToList builds the Program objects once.
            return programObjects
                .OrderBy(p => p.Order)
                .Select(p => new Program(p.RunCondition, p.Path, p.Args, p.WorkingDirectory, p.ProcessWindowStyle,
                    p.WaitCondition == null ? WaitCondition.None : new WaitCondition(p.WaitCondition.Timeout),
                    p.Order, p.Shims?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
                .ToList();
        }
    }
}
