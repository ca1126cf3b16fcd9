/*
 * Builds registry write operations from an XML file and, recursively, from the XML files it lists
 * as includes. FromXml deserializes one file, records its path in LoadedFiles, checks each include
 * not yet loaded and recurses into it. The result therefore holds this file's object first,
 * followed by each include's objects in depth-first order. Execute and WriteEntries both expand
 * the collected objects through RegistryWriteSettingTranslator.Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry.SerializationObjects;
using Fennetia.Container.Core.Utilities.Xml;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Registry
{
    internal class RegistryOperations
    {
        /// <summary>
        /// Shared across all loads and emptied when the root file's FromXml call ends; one load at
        /// a time is assumed.
        /// </summary>
        private static readonly List<string> LoadedFiles = new List<string>();
        /// <summary>
        /// Compared case-insensitively with the include's extension, so "A.XML" passes while
        /// "a.txt" or a name with no extension fails.
        /// </summary>
        private static readonly IEnumerable<string> AllowedIncludeExtensions = new List<string> {".xml"};
        private readonly RegistryOperationsObject[] _registryOperationsObjects;

        private RegistryOperations(params RegistryOperationsObject[] registryOperationsObject)
        {
            _registryOperationsObjects = registryOperationsObject;
        }

        public static RegistryOperations FromXml(string appRegistryPath, ConfigurationType type)
        {
            var basePath = new LongPath(appRegistryPath).GetDirectoryName();
            // Only the call that starts with an empty list does the cleanup in finally; nested
            // calls leave their entries in place, so repeated and cyclic includes are skipped.
            var isRootFile = !LoadedFiles.Any();
            try
            {
                var result = new List<RegistryOperationsObject>();
  
                var operationsObject =
                    appRegistryPath.DeserializeFromFile<RegistryOperationsObject>();
                
                result.Add(operationsObject);
                LoadedFiles.Add(appRegistryPath);

                // Where is deferred and runs as the loop advances, so an include already loaded by
                // an earlier include's recursion is skipped; each name is combined with this
                // file's directory, e.g. "a.xml" beside "cfg\root.xml" becomes "cfg\a.xml".
                var includePaths = operationsObject.Includes.Select(i => System.IO.Path.Combine(basePath, i))
                .Where(include=>!LoadedFiles.Contains(include,StringComparer.OrdinalIgnoreCase));

                foreach (var include in includePaths)
                {
                    // Rejects any include whose combined path leaves this directory, such as
                    // "sub\a.xml", or an absolute path into another folder, which Path.Combine
                    // returns unchanged.
                    if (System.IO.Path.GetDirectoryName(include) != (string)basePath)
                    {
                        throw new InvalidConfigurationFileException(type, include,
                                  $"'{appRegistryPath}' contains an invalid include with path '{include}'. Includes must be in the root directory");
                    }

                    if (!AllowedIncludeExtensions.Contains(System.IO.Path.GetExtension(include),StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidConfigurationFileException(type, include, 
                                  $"'{appRegistryPath}' contains an invalid include with path '{include}'. Includes must be of extension *.xml");
                    }

                    if (!LongPathFile.Exists(include))
                    {
                        throw new InvalidConfigurationFileException(type, include, $"'{include}' is included in {appRegistryPath} but it does not exist");
                    }
                    result.AddRange(FromXml(include, type)._registryOperationsObjects);
                    LoadedFiles.Add(appRegistryPath);
                }
                return new RegistryOperations(result.ToArray());
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException || ex is FileNotFoundException)
            {
                throw new InvalidConfigurationFileException(type, appRegistryPath, $"App registry file {appRegistryPath} contains invalid xml", ex);
            }
            finally
            {
                if (isRootFile)
                {
                    LoadedFiles.Clear();
                }
            }
        }

        public void Execute(IVariableExpander variableExpander)
        {
            // Keys are written as given, without the deployment-scope hive prefix that each
            // entry's Deploy adds.
            var translatedValues = _registryOperationsObjects.SelectMany(RegistryWriteSettingTranslator.Read);
            foreach (var registryWriteEntry in translatedValues)
            {
                registryWriteEntry.Write(new PathTransformNoOp(), variableExpander);
            }
        }

        /// <summary>
        /// Deferred, so each enumeration runs the translation again.
        /// </summary>
        public IEnumerable<RegistryWriteEntry> WriteEntries => _registryOperationsObjects.SelectMany(RegistryWriteSettingTranslator.Read);
    }
}
