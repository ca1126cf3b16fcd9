/*
 * Writes, tracks and removes the registry keys that an application registry file describes, under
 * a root key built from the RootKey template once the variable expander fills in its placeholders.
 * Run chooses a strategy by comparing the date stored in the registry with the file's own date. If
 * no date is stored it takes the first-time path, if the file is newer it upgrades, and otherwise
 * it does nothing; it then deletes the obsolete "added" flag value. Remove deletes the stored date
 * value and the HKCU and HKLM subkeys, and deletes the root key itself only if no values remain in
 * it.
 */
using System;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Microsoft.Win32;

namespace Fennetia.Container.Core.AppRegistry
{
    public class AppRegistry : IRemovable, IRunnable
    {
        public static readonly string RootKey = @"%RootHive%\Software\Fennetia\AppAccelerator\%GUID%";
        public static readonly string LastModifiedDateValueName = "app_registry_last_modified_date";
        public static readonly string RegistryAddedValueName = "app_registry_added";
        /// <summary>
        /// Unexpanded key template; LastModifiedDate and DeleteObsoleteRegistryAddedFlag expand it
        /// again on every call, while Remove expands the static RootKey.
        /// </summary>
        private readonly string _appRootKey;
        private readonly AppRegistryFile _appRegistryFile;

        internal AppRegistry(string appRootKey, AppRegistryFile appRegistryFile)
        {
            _appRootKey = appRootKey;
            _appRegistryFile = appRegistryFile;
        }

        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id,
            string packageDirectory)
        {
            var rootKey = Key.Create(variableExpander.Expand(RootKey));
            // With no root key there is nothing to remove, and the obsolete flag cleanup at the
            // end is skipped as well.
            if (!rootKey.Exists())
            {
                return;
            }

            var lastModifiedDateValue = rootKey.Read(LastModifiedDateValueName);
            if (lastModifiedDateValue != null)
            {
                // The value object read back is passed to Delete, so only the stored date value
                // goes and any other values on the root key stay.
                rootKey.Delete(lastModifiedDateValue);
            }

            // Path.Combine appends the hive name as a subkey before expansion, giving
            // "...\%GUID%\HKCU" and "...\%GUID%\HKLM".
            var appRootUserKey = Key.Create(variableExpander.Expand(System.IO.Path.Combine(RootKey, "HKCU")));
            var appRootMachineKey = Key.Create(variableExpander.Expand(System.IO.Path.Combine(RootKey, "HKLM")));

            appRootUserKey.Delete();
            appRootMachineKey.Delete();

            // The root key is kept if values other than the date are still stored on it.
            if (!rootKey.HasAnyValues())
            {
                rootKey.Delete();
            }

            DeleteObsoleteRegistryAddedFlag(variableExpander);
        }

        public void Run(IVariableExpander variableExpander)
        {
            BuildStrategy(variableExpander).Execute();
            DeleteObsoleteRegistryAddedFlag(variableExpander);
        }

        private AppRegistryStrategy BuildStrategy(IVariableExpander expander)
        {
            var lastModifiedDate = LastModifiedDate(expander);

            // DateTime.MinValue is what LastModifiedDate returns when no date is stored, so it
            // marks a first run.
            if (lastModifiedDate == DateTime.MinValue)
            {
                return AppRegistryStrategy.FirstTime(_appRegistryFile, expander);
            }

            if (_appRegistryFile.IsModifiedAfter(lastModifiedDate))
            {
                return AppRegistryStrategy.Upgrade(_appRegistryFile, expander);
            }

            return AppRegistryStrategy.NoChange;
        }

        public DateTime LastModifiedDate(IVariableExpander expander)
        {
            var appRootKey = Key.Create(expander.Expand(_appRootKey));
            if (appRootKey.Exists())
            {
                var registryValue = appRootKey.Read(LastModifiedDateValueName);
                if (registryValue != null)
                {
                    // The date is stored as text and parsed in the current culture; if the parsed
                    // kind is unspecified, ToUniversalTime treats it as local time. Text that does
                    // not parse throws FormatException.
                    return DateTime.Parse((string) registryValue.Object).ToUniversalTime();
                }
            }

            return DateTime.MinValue;
        }

        private void DeleteObsoleteRegistryAddedFlag(IVariableExpander expander)
        {
            var appRootKey = Key.Create(expander.Expand(_appRootKey));
            // Builds a Value that names app_registry_added, so that the key's Delete overload can
            // remove it.
            var registryAddedValue = Value.Create(RegistryValueKind.String, 1, RegistryAddedValueName);
            appRootKey.Delete(registryAddedValue);
        }
    }
}
