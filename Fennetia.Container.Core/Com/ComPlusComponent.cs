/*
 * Describes one COM+ component and adds it to a COM+ application through the COM admin catalog.
 * Its catalog properties live in a case-insensitive dictionary, and it also holds the interfaces
 * and type libraries that belong to it. When IsInstalled is false, the already registered class is
 * imported. When it is true, the class is installed from its type library files and interface
 * properties are written as well. In both cases the component's own settable properties are
 * written afterwards. Validate(expander) should run before AddToApp or Delete, because the
 * Bitness, IsInstalled and IsEventClass getters cast dictionary values directly and throw when a
 * value is missing or has the wrong type. Equality and hashing depend only on ClassId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Microsoft.Experimental.IO;


namespace Fennetia.Container.Core.Com
{
    internal class ComPlusComponent 
    {
        /// <summary>
        /// A component whose DLL property has this file name is treated as managed.
        /// ManagedComponent uses it as the DLL value, and Validate skips the DLL existence check
        /// for it.
        /// </summary>
        private const string NetEngineDll = "mscoree.dll";
        private const string DllProperty = "DLL";
        private const string BitnessProperty = "Bitness";
        private const string IsInstalledProperty = "IsInstalled";
        private const string IsEventClassProperty = "IsEventClass";
        /// <summary>
        /// Passed to Type.GetTypeFromCLSID so that Activator can create the object that both
        /// install paths cast to COMAdminCatalog.
        /// </summary>
        private const string ComAdminCatalogClsId = "F618C514-DFB8-11D1-A2CF-00805FC79235";
        private readonly HashMap<ComPlusInterface> _interfaces = new HashMap<ComPlusInterface>();

        /// <summary>
        /// These keys are read locally or fixed by the catalog, so SetProperties filters them out
        /// and never writes them to the catalog entry. All four required properties are in this
        /// set.
        /// </summary>
        private readonly HashSet<string> _notSettableProperties = new HashSet<string>
        {
            "ProgID",
            "ThreadingModel",
            "VersionMajor",
            "VersionMinor",
            "VersionBuild",
            "VersionSubBuild",
            "IsEventClass",
            "MultiInterfacePublisherFilterCLSID",
            "DLL",
            "Bitness",
            "IsInstalled"
        };

        /// <summary>
        /// Holds the type libraries whose files go to the catalog install call. A component with
        /// IsInstalled true must have at least one of them, or Validate fails.
        /// </summary>
        private readonly HashSet<TypeLib> _typeLibraries = new HashSet<TypeLib>();
        /// <summary>
        /// These are the integer codes stored under the Bitness property. Any other value makes
        /// both Is64Bit and Is32Bit false.
        /// </summary>
        public const int X64Bitness = 2;
        public const int X86Bitness = 1;

        /// <summary>
        /// Keys ignore case, so "dll" and "DLL" address the same entry. Bitness must hold a boxed
        /// int, and IsInstalled and IsEventClass must hold boxed bools, or their getters throw
        /// InvalidCastException.
        /// </summary>
        public readonly Dictionary<string, object> Properties =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// HasRequiredProperties checks these keys, and Validate lists them in its error message.
        /// </summary>
        private readonly IEnumerable<string> _requiredProperties = new[]
        {
            DllProperty,
            BitnessProperty,
            IsInstalledProperty,
            IsEventClassProperty,
        };

        public ComPlusComponent(Guid classId, string name)
        {
            ClassId = classId;
            Name = name;
        }

        public Guid ClassId { get; }
        public string Name { get; }

        /// <summary>
        /// Reads the DLL property without throwing when the key is absent. A value that is not a
        /// string becomes null through the as cast. The text is passed through the expander before
        /// it is returned.
        /// </summary>
        public string DllPath(IVariableExpander expander)
        {
            object dllPath;
            Properties.TryGetValue(DllProperty, out dllPath);
            return expander.Expand(dllPath as string);
        }

        private bool IsNet(IVariableExpander e)
        {
            // Only the file name is compared, so a DLL value of mscoree.dll in any directory
            // counts as managed, ignoring case.
            return string.Equals(Path.GetFileName(DllPath(e)), NetEngineDll, StringComparison.OrdinalIgnoreCase);
        }

        public bool Is64Bit => Bitness == X64Bitness;
        public bool Is32Bit => Bitness == X86Bitness;

        /// <summary>
        /// Throws KeyNotFoundException when the key is absent. Throws InvalidCastException when the
        /// value is not an int, which HasRequiredProperties does not detect.
        /// </summary>
        private int Bitness => (int)Properties[BitnessProperty];

        private bool ShouldInstall => (bool)Properties[IsInstalledProperty];

        private bool IsEventClass => (bool)Properties[IsEventClassProperty];

        /// <summary>
        /// Two components are equal when their class ids match, whatever their names. Passing null
        /// or another type yields a null Guid?, so the comparison is false.
        /// ComPlusComponents.HasReferences relies on this when it probes with an empty name.
        /// </summary>
        public override bool Equals(object obj) => ClassId.Equals((obj as ComPlusComponent)?.ClassId);

        /// <summary>
        /// Hashes on ClassId alone, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode() => 1991679938 + ClassId.GetHashCode();

        /// <summary>
        /// Returns false at the first required key that is absent or maps to null. The value's type
        /// is not checked here.
        /// </summary>
        private bool HasRequiredProperties()
        {
            foreach (var requiredProperty in _requiredProperties)
            {
                object property;
                if (!Properties.TryGetValue(requiredProperty, out property))
                {
                    return false;
                }

                if (property == null)
                {
                    return false;
                }
            }

            return true;
        }

        public void Add(ComPlusInterface @interface) => _interfaces.Add(@interface);

        public void Add(TypeLib typeLib) => _typeLibraries.Add(typeLib);
        public IEnumerable<ComPlusInterface> Interfaces => _interfaces;

        /// <summary>
        /// An imported component needs no type libraries. An installed one needs at least one.
        /// </summary>
        private bool HasRequiredTypeLibs => !ShouldInstall || _typeLibraries.Any();

        /// <summary>
        /// When IsInstalled is true, the component is installed from its type library files.
        /// Otherwise it is imported as an already registered class.
        /// </summary>
        public void AddToApp(COMAdmin.COMAdminCatalogCollection apps, string appKey, IVariableExpander expander)
        {
            if (ShouldInstall)
            {
                InstallComponent(apps, appKey, expander);
            }
            else
            {
                ImportComponent(apps, appKey);
            }
        }

        /// <summary>
        /// The import path writes only the component's own properties. Interface properties are set
        /// only after an install.
        /// </summary>
        private void ImportComponent(COMAdmin.COMAdminCatalogCollection apps, string appKey)
        {
            var catalog = (COMAdmin.COMAdminCatalog) Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid(ComAdminCatalogClsId)));
            // The "B" format wraps the GUID in braces, for example
            // {00000000-0000-0000-0000-000000000000}. The same string is later used to find the
            // catalog entry.
            var classId = ClassId.ToString("B");
            catalog.ImportComponent(appKey, classId);
            var components = ComPlusCatalogApi.Components(apps, appKey);
            SetProperties(components, classId);
        }

        private void InstallComponent(COMAdmin.COMAdminCatalogCollection apps, string appKey, IVariableExpander expander)
        {
            var catalog = (COMAdmin.COMAdminCatalog) Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid(ComAdminCatalogClsId)));
            var classId = ClassId.ToString("B");
            // These are declared as Array because the catalog methods take them by ref. clsIds
            // holds this one class, while filePaths holds one expanded path for each type library.
            Array clsIds = new object[] {classId};
            Array filePaths = TypeLibFiles(expander).Select(t => (object) t).ToArray();
            if (IsEventClass)
            {
                catalog.InstallMultipleEventClasses(appKey, ref filePaths, ref clsIds);
            }
            else
            {
                catalog.InstallMultipleComponents(appKey, ref filePaths, ref clsIds);
            }

            // The app's component collection is read after the install so that the new entry can
            // be found. SetProperties throws when the entry is absent, which is how a failed
            // install shows up.
            var components = ComPlusCatalogApi.Components(apps, appKey);
            SetProperties(components, classId);
            SetInterfaceProperties(components, classId);
        }

        /// <summary>
        /// Finds the component by its braced class id and writes every property not in
        /// _notSettableProperties. SaveChanges then commits the writes. A missing entry raises
        /// ComPlusException before anything is written.
        /// </summary>
        private void SetProperties(COMAdmin.COMAdminCatalogCollection components, string classId)
        {
            var componentAdminObject = ComPlusCatalogApi.Component(components, classId);
            if (componentAdminObject == null)
            {
                throw new ComPlusException($"COM+ component with class id {classId} could not be installed.");
            }

            var keyValuePairs = Properties.Where(p => !_notSettableProperties.Contains(p.Key));

            ComPlusCatalogApi.SetProperties(componentAdminObject, keyValuePairs);
            components.SaveChanges();
        }

        private void SetInterfaceProperties(COMAdmin.COMAdminCatalogCollection components, string classId)
        {
            // Each interface receives the same component collection and class id, so it can locate
            // its parent component.
            foreach (var @interface in Interfaces)
            {
                @interface.SetProperties(components, classId);
            }
        }

        /// <summary>
        /// This is lazy, so every enumeration calls FilePath(expander) again for each type library.
        /// </summary>
        private IEnumerable<string> TypeLibFiles(IVariableExpander expander)
        {
            return _typeLibraries.Select(t => t.FilePath(expander));
        }

        /// <summary>
        /// The order of the checks matters. HasRequiredTypeLibs reads IsInstalled, which would
        /// throw if required properties were not confirmed first. Type library files must exist in
        /// every case. The DLL file must exist only when the component is not managed.
        /// </summary>
        public void Validate(IVariableExpander e)
        {
            if (!HasRequiredProperties())
            {
                throw new ComPlusException(
                    $"COM+ component {ClassId} is missing the required properties. Required properties are {string.Join(",", _requiredProperties)}");
            }

            if (!HasRequiredTypeLibs)
            {
                throw new ComPlusException($"COM+ component {ClassId} is missing required type libraries.");
            }

            foreach (var typeLibFile in TypeLibFiles(e))
            {
                if (!LongPathFile.Exists(typeLibFile))
                {
                    throw new ComPlusException(
                        $"The typelib {typeLibFile} referenced by COM+ component {ClassId} does not exists.");
                }
            }

            if (IsNet(e))
            {
                return;
            }

            var dllPath = DllPath(e);
            if (!LongPathFile.Exists(dllPath))
            {
                throw new ComPlusException($"File {dllPath} referenced by COM+ component {ClassId} is not found.");
            }
        }

        /// <summary>
        /// Imported components always pass. For an installed component, each type library id needs
        /// a key with the same TypeLibId and IsWoW false. One failure is added for each id that
        /// lacks such a key, so two unmatched libraries give two failures.
        /// </summary>
        public ValidationResult Validate(IEnumerable<ComTypeLibKey> typeLibKeys)
        {
            var vr = ValidationResult.Success;
            if (!ShouldInstall)
            {
                return vr;
            }

            var keys = typeLibKeys.ToList();
            foreach (var typeLibraryId in _typeLibraries.Select(t => t.Id))
            {
                if (keys.FirstOrDefault(t => t.TypeLibId == typeLibraryId && t.IsWoW == false) == null)
                {
                    vr = vr.Add(ValidationResult.Failure(
                        $"Can't find the typelib registry keys for the typelib {typeLibraryId} referenced in the COM+ component {ClassId}",
                        Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]));
                }
            }


            return vr;
        }

        /// <summary>
        /// This mirrors the type-library check, but it needs an interface key that has a type
        /// library key with a matching TypeLibId. WoW is not considered here.
        /// </summary>
        public ValidationResult Validate(IEnumerable<ComInterfaceKey> interfaceKeys)
        {
            var vr = ValidationResult.Success;
            if (!ShouldInstall)
            {
                return vr;
            }

            var keys = interfaceKeys.ToList();
            foreach (var typeLibraryId in _typeLibraries.Select(t => t.Id))
            {
                if (keys.FirstOrDefault(t => t.HasTypeLibKey && t.TypeLibId == typeLibraryId) == null)
                {
                    vr = vr.Add(ValidationResult.Failure(
                        $"Can't find the interface registry keys for the typelib {typeLibraryId} referenced in the COM+ component {ClassId}",
                        Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]));
                }
            }


            return vr;
        }

        /// <summary>
        /// Imported components delete nothing. For an installed component, every key whose
        /// TypeLibId matches any of its type libraries is deleted, whether or not it is WoW.
        /// </summary>
        public void Delete(IEnumerable<ComTypeLibKey> typeLibKeys, DeploymentScope scope, IVariableExpander e)
        {
            if (!ShouldInstall)
            {
                return;
            }

            var comTypeLibKeys = typeLibKeys.ToList();
            foreach (var key in _typeLibraries.Select(
                typeLibrary => comTypeLibKeys.Where(t => t.TypeLibId == typeLibrary.Id))
                .SelectMany(keys => keys))
            {
                key.Delete(scope, e);
            }
        }

        /// <summary>
        /// Imported components delete nothing. For an installed component, every interface key that
        /// has a type library key and matches one of its type libraries is deleted.
        /// </summary>
        public void Delete(IEnumerable<ComInterfaceKey> interfaceKeys, DeploymentScope scope,
            IVariableExpander e)
        {
            if (!ShouldInstall)
            {
                return;
            }

            var keys = interfaceKeys.ToList();
            foreach (var typeLibrary in _typeLibraries)
            {
                foreach (var key in keys.Where(t => t.HasTypeLibKey && t.TypeLibId == typeLibrary.Id))
                {
                    key.Delete(scope, e);
                }
            }
        }

        /// <summary>
        /// Builds a non-event, imported component whose DLL is mscoree.dll. It passes the
        /// required-property check, needs no type libraries and skips the DLL file check. The
        /// collection initializer adds the entries to the readonly Properties dictionary.
        /// </summary>
        public static ComPlusComponent ManagedComponent(Guid classId, string name, int bitness)
        {
            return new ComPlusComponent(classId, name)
            {
                Properties =
                {
                    {DllProperty, NetEngineDll},
                    {BitnessProperty, bitness},
                    {IsInstalledProperty, false},
                    {IsEventClassProperty, false},
                }
            };
        }
    }
}
