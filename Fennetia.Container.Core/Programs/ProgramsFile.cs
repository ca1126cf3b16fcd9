/*
 * Loads the Programs configuration file and filters its programs by run condition. Programs checks
 * that the file exists, deserializes it and converts the entries. A missing file and malformed XML
 * become two distinct configuration exceptions. Validate runs the same load and maps those two
 * exceptions to failure results carrying the matching error codes. ProgramsToRun then selects from
 * the loaded programs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.DeploymentScript;
using Fennetia.Container.Core.DeploymentScript.SerializationObjects;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Programs
{
    /// <summary>
    /// Programs.xml: &lt;Programs&gt; with one &lt;Program&gt; per program a run condition starts.
    /// </summary>
    public class ProgramsFile
    {
        public const string Name = "Programs.xml";
        private readonly string _filePath;

        public ProgramsFile(string filePath)
        {
            _filePath = filePath;
        }

        public IEnumerable<Program> Programs()
        {
            // LongPathFile checks existence for paths longer than the usual Windows limit.
            if (!LongPathFile.Exists(_filePath))
            {
                throw new ConfigurationFileNotFoundException(ConfigurationType.Programs, _filePath, $"Programs file {_filePath} is not found.");
            }

            try
            {
                // A file with no Program elements deserializes to a null array; substituting an
                // empty one makes the result an empty sequence rather than a null reference error.
                return (_filePath.DeserializeFromFile<ProgramsObject>().ProgramObjects ?? new ProgramObject[0]).Programs();
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is InvalidOperationException)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.Programs, _filePath, $"Programs file {_filePath} contains invalid xml", e);
            }
        }

        public ValidationResult Validate()
        {
            try
            {
                // The loaded programs are discarded; only whether loading throws matters here.
                Programs();
                return ValidationResult.Success;
            }
            catch (ConfigurationFileNotFoundException e)
            {
                return ValidationResult.Failure(e.Message, Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Programs]);
            }
            catch (InvalidConfigurationFileException e)
            {
                return ValidationResult.Failure(e.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Programs]);
            }
        }
    }

    public static class ProgramsExtensions
    {
        /// <summary>
        /// The programs whose run condition is one of those given, or "Always".
        /// </summary>
        public static IEnumerable<Program> ProgramsToRun(this IEnumerable<Program> programs, string[] runConditions)
        {
            // A program is kept when any given condition passes CanRunOnCondition, so an empty
            // array selects nothing; ToList evaluates the filter once, up front.
            return programs.Where(p => runConditions.Any(p.CanRunOnCondition)).ToList();
        }
    }
}
