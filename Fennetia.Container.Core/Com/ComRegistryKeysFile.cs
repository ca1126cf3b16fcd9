/*
 * Reads the COM registry entries stored in a package's ComRegistryKeys.xml and sorts them into COM
 * registration objects, while copy, move, delete and checksum are handed to a wrapped PackageFile.
 * Entries are parsed by RegistryOperations.FromXml and grouped per key into ComKey objects, with
 * variables expanded and virtual paths mapped to real ones. They are then filtered by registry
 * location into class registrations, AppId registrations, and primary type library and interface
 * keys. Validate parses the file and keeps the result in _registryOperations for later reads;
 * until then, every read parses the file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Utilities;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Com
{
    public class ComRegistryKeysFile : IPackageFile
    {
        private readonly string _filePath;
        private RegistryOperations _registryOperations;
        private readonly IPackageFile _packageFileImplementation;
        public static string Name => "ComRegistryKeys.xml";
        /// <summary>
        /// Roots under which a key counts as a COM class: the user and machine hives, each in the
        /// native and the Wow6432Node view. ClassRegistrations expects exactly one of these to
        /// contain a key.
        /// </summary>
        private readonly Path[] _clsIdPaths = {
          new Path(Microsoft.Win32.RegistryHive.CurrentUser, "Software\\Classes\\CLSID"),
          new Path(Microsoft.Win32.RegistryHive.CurrentUser, "Software\\Classes\\Wow6432Node\\CLSID"),
          new Path(Microsoft.Win32.RegistryHive.LocalMachine, "Software\\Classes\\CLSID"),
          new Path(Microsoft.Win32.RegistryHive.LocalMachine, "Software\\Classes\\Wow6432Node\\CLSID")
         };

        /// <summary>
        /// AppId roots in the user and machine hives; AppRegistrations picks the single one that
        /// contains a key.
        /// </summary>
        private readonly Path[] _appIdPaths = {
          new Path(Microsoft.Win32.RegistryHive.CurrentUser, "Software\\Classes\\AppId"),
          new Path(Microsoft.Win32.RegistryHive.LocalMachine, "Software\\Classes\\AppId") };

        private IEnumerable<ComKey> _nonVirtualComKeys;

        public ComRegistryKeysFile(string filePath)
        {
            _packageFileImplementation = new PackageFile(PathExtensions.GetDirectoryForLongPathFile(filePath), filePath);
            _filePath = filePath;
        }

        public bool Exists => LongPathFile.Exists(_filePath);

        /// <summary>
        /// Returns the raw write entries, or an empty sequence when the file is absent, without
        /// grouping them or expanding variables.
        /// </summary>
        internal IEnumerable<RegistryWriteEntry> ComKeys()
        {
            if (!Exists)
            {
                return Enumerable.Empty<RegistryWriteEntry>();
            }
            return (_registryOperations ?? RegistryOperations.FromXml(_filePath, ConfigurationType.ComRegistryKeys)).WriteEntries;
        }

        /// <summary>
        /// This also maps virtual keys, that could be persisted from a previous version that used
        /// twin configuration files or double-inits, to their non virtual paths
        /// </summary>
        private IEnumerable<ComKey> NonVirtualComKeys(IVariableExpander expander)
        {
            if (!Exists)
            {
                return _nonVirtualComKeys = Enumerable.Empty<ComKey>();
            }
            // Grouping ignores case, so several values written to one key become one ComKey with
            // one RegistryValue per entry; the group key, spelled as in its first entry, is then
            // expanded and mapped to its non-virtual path.
            var grouped = (_registryOperations ??
                           RegistryOperations.FromXml(_filePath, ConfigurationType.ComRegistryKeys))
               .WriteEntries.GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase);
            return _nonVirtualComKeys = grouped
               .Select(groupedEntry => new ComKey(
                   Path.Create(expander.Expand(groupedEntry.Key)).NonVirtualPath(),
                   groupedEntry.Select(e => new RegistryValue(e.ValueName, e.ValueType, e.StringValue))))
                .ToList();
        }

        internal IEnumerable<ClassRegistration> ClassRegistrations(IVariableExpander expander)
        {
            var nonVirtualComKeys = NonVirtualComKeys(expander).ToList();
            // Folds the keys under a CLSID root into one ClassRegistration per class, in the order
            // the keys are met; an existing registration that accepts a key through CanAdd absorbs
            // it, and Single throws if more than one would.
            return nonVirtualComKeys.Where(k => _clsIdPaths.Any(k.IsChild)).Aggregate(new List<ClassRegistration>(),
               (registrations, key) =>
               {
                    // combine other keys that have the same root if possible
                    if (registrations.Any(c => c.CanAdd(key)))
                    {
                        registrations.Single(c => c.CanAdd(key)).Add(key);
                    }
                    else
                    {
                        var rootClsIdPath = _clsIdPaths.Single(key.IsChild);
                        // The class GUID is the key's own name when the key sits directly under
                        // the root, otherwise the name of its ancestor directly under the root;
                        // for CLSID\{guid}\InprocServer32 that is {guid}. A name that is not a
                        // GUID makes new Guid throw a FormatException.
                        var name = key.IsImmediateChild(rootClsIdPath) ? key.Name : key.ImmediateChildOf(rootClsIdPath).Name;
                        var classRegistration = key.IsWow
                           ? ClassRegistration.Wow(new Guid(name), rootClsIdPath.Hive)
                           : ClassRegistration.NonWow(new Guid(name), rootClsIdPath.Hive);
                        classRegistration.Add(key);
                        registrations.Add(classRegistration);
                    }
                    return registrations;
               });
        }

        internal IEnumerable<AppRegistration> AppRegistrations(IVariableExpander expander)
        {
            var nonVirtualComKeys = NonVirtualComKeys(expander).ToList();
            // Works like ClassRegistrations over the AppId roots, with the AppId GUID taken from
            // the key or from its ancestor directly under the root.
            return nonVirtualComKeys.Where(k => _appIdPaths.Any(k.IsChild)).Aggregate(new List<AppRegistration>(),
               (registrations, key) =>
               {
                    // combine other keys that have the same root if possible
                    if (registrations.Any(a => a.CanAdd(key)))
                    {
                        registrations.Single(a => a.CanAdd(key)).Add(key);
                    }
                    else
                    {
                        var rootAppIdPath = _appIdPaths.Single(key.IsChild);
                        var appId = key.IsImmediateChild(rootAppIdPath) ? key.Name : key.ImmediateChildOf(rootAppIdPath).Name;
                        var appRegistration = new AppRegistration(new Guid(appId), rootAppIdPath.Hive);
                        appRegistration.Add(key);
                        registrations.Add(appRegistration);
                    }
                    return registrations;
               });
        }

        internal IEnumerable<ComTypeLibKey> TypeLibKeys(IVariableExpander expander) =>
            PrimaryComKeys(c => c.Path.IsPrimaryTypeLibKey(), expander).Select(k => new ComTypeLibKey(k));

        internal IEnumerable<ComInterfaceKey> InterfaceKeys(IVariableExpander expander) =>
            PrimaryComKeys(c => c.Path.IsPrimaryInterfaceKey(), expander).Select(k => new ComInterfaceKey(k));

        /// <summary>
        /// Picks the keys the filter marks as primary, then offers every key, primaries included,
        /// to the first primary whose CanAdd accepts it; keys that no primary accepts are left out,
        /// and the returned primaries carry the keys added to them.
        /// </summary>
        private IEnumerable<ComKey> PrimaryComKeys(Func<ComKey, bool> filter, IVariableExpander expander)
        {
            var nonVirtualComKeys = NonVirtualComKeys(expander).ToArray();
            var primaryComKeys = nonVirtualComKeys.Where(filter).ToArray();
            foreach (var comKey in nonVirtualComKeys)
            {
                primaryComKeys.FirstOrDefault(k => k.CanAdd(comKey))?.Add(comKey);
            }
            return primaryComKeys;
        }

        public void Validate()
        {
            // A missing file passes validation and leaves nothing cached.
            if (!System.IO.File.Exists(_filePath))
            {
                return;
            }
            _registryOperations = RegistryOperations.FromXml(_filePath, ConfigurationType.ComRegistryKeys);
            // Keys and value names are lowercased before grouping, so two entries that differ only
            // in case, or one value name written twice under a key, form one duplicate pair.
            var duplicates = _registryOperations.WriteEntries.GroupBy(g =>
                  new KeyValuePair<string, string>(g.Key.ToLower(), g.ValueName.ToLower())).Where(g => g.Count() > 1)
               .Select(k => k.Key).ToList();
            if (duplicates.Any())
            {
                // All duplicate pairs are listed together in a single exception.
                throw new InvalidConfigurationFileException(ConfigurationType.ComRegistryKeys, _filePath,
                   "The following duplicate key/value pairs were found:" + Environment.NewLine +
                   string.Join(Environment.NewLine,
                       duplicates.Select(k =>
                                 "Key: " + k.Key + Environment.NewLine + "ValueName: " + k.Value)) + Environment.NewLine +
                   "in file");
            }
        }

        /// <summary>
        /// The file operations below pass straight to the wrapped PackageFile, which was built from
        /// the file's directory and path.
        /// </summary>
        public IPackageFile ChangeFolder(string outputDirectory)
        {
            return _packageFileImplementation.ChangeFolder(outputDirectory);
        }

        public void CopyTo(string destinationFolder)
        {
            _packageFileImplementation.CopyTo(destinationFolder);
        }

        public void Delete()
        {
            _packageFileImplementation.Delete();
        }

        public string Checksum => _packageFileImplementation.Checksum;

        public void DeleteOnReboot()
        {
            _packageFileImplementation.DeleteOnReboot();
        }

        public IPackageFile MoveTo(string destinationFolder)
        {
            return _packageFileImplementation.MoveTo(destinationFolder);
        }

        public string FileName()
        {
            return _packageFileImplementation.FileName();
        }

        public string FilePath()
        {
            return _packageFileImplementation.FilePath();
        }

    }
}
