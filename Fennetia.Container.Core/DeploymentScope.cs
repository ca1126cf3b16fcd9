/*
 * Represents the two places a package can be deployed, machine-wide or per user, and answers
 * per-package questions by reading that scope's registry hive under
 * Software\Fennetia\AppAccelerator\<id>. The constructor is private, so Machine and User are the
 * only instances. Load picks one of them by probing the registry, and the other methods then read
 * or prepare deployment state in that instance's hive. Before a new target is built, both this
 * scope and the opposite one are checked, so a package ends up deployed in at most one of them.
 * Equality and hashing depend only on the machine/user flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Shortcuts;
using Fennetia.Container.Core.Utilities;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace Fennetia.Container.Core
{
    public class DeploymentScope
    {
        /// <summary>
        /// Machine scope pairs the machine root hive and machine variables with
        /// CommonApplicationData, which NonSharedDir uses for non-shared files.
        /// </summary>
        public static readonly DeploymentScope Machine = new DeploymentScope(true,
            RootHive.Machine.AsString(),
            SystemContextVariables.MachineScope,
            Environment.SpecialFolder.CommonApplicationData);

        public static readonly DeploymentScope User = new DeploymentScope(false,
            RootHive.User.AsString(),
            SystemContextVariables.UserScope,
            Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// This flag drives every scope-dependent choice below: the hive of the other scope,
        /// shortcut and registry ordering, uninstall rights, ToString and equality.
        /// </summary>
        private readonly bool _isMachineScope;

        private const Environment.SpecialFolder CommonAppData = Environment.SpecialFolder.CommonApplicationData;
        private const Environment.SpecialFolder LocalAppData = Environment.SpecialFolder.LocalApplicationData;

        private Environment.SpecialFolder AppDataFolder { get; }
        internal Variables SystemVariables { get; }
        internal string RegistryHive { get; }

        public string NonSharedDir(string packageId)
        {
            // For User scope and id "App1" this gives
            // "<LocalApplicationData>\fennetia\deployments\App1". Machine scope uses
            // CommonApplicationData instead.
            return Environment.GetFolderPath(AppDataFolder) + @"\fennetia\deployments\" + packageId;
        }

        private DeploymentScope(bool isMachineScope, string registryHive, Variables systemVariables, Environment.SpecialFolder appDataFolder)
        {
            _isMachineScope = isMachineScope;
            RegistryHive = registryHive;
            SystemVariables = systemVariables;
            AppDataFolder = appDataFolder;
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE is checked before HKEY_CURRENT_USER, so a package registered in both
        /// resolves to Machine. Only the existence of the subkey counts; its values are not read.
        /// When neither key is present, DeploymentValidationException is thrown.
        /// </summary>
        public static DeploymentScope Load(string packageId)
        {
            // The explicit 64-bit view means a 32-bit process reads the same keys as a 64-bit one.
            using (var localMachineKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var subKey = localMachineKey.OpenSubKey("Software\\Fennetia\\AppAccelerator\\" + packageId))
                {
                    if (subKey != null)
                    {
                        return Machine;
                    }
                }
            }

            using (var currentUserKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                using (var subKey = currentUserKey.OpenSubKey("Software\\Fennetia\\AppAccelerator\\" + packageId))
                {
                    if (subKey != null)
                    {
                        return User;
                    }
                }
            }

            throw new DeploymentValidationException("Unable to determine the deployment scope for package " + packageId);
        }


        public bool IsDeployed(string packageId)
        {
            return IsDeployed(packageId, RegistryHive);
        }

        public bool IsDeployedInAnotherScope(string packageId)
        {
            // The other scope's hive is named through RootHive, which gives the same string that
            // the other instance holds in RegistryHive.
            var otherHive = _isMachineScope ? RootHive.User.AsString() : RootHive.Machine.AsString();
            return  IsDeployed(packageId, otherHive);
        }

        /// <summary>
        /// A package counts as deployed only when its key exists and holds a Deployed value. The
        /// value's content is not inspected, so an existing key without that value gives false.
        /// </summary>
        private bool IsDeployed(string packageId, string registryHive)
        {
            var rootKey = Key.Create(Path.Combine(registryHive, "Software\\Fennetia\\AppAccelerator\\" + packageId));
            if (!rootKey.Exists())
            {
                return false;
            }

            return rootKey.Read("Deployed") != null;
        }

        internal IEnumerable<Shortcut> Translate(IEnumerable<Shortcut> shortcuts)
        {
            // Machine scope orders shortcuts with UserFirst and User scope with MachineFirst; the
            // registry overload below applies the same swap.
            return _isMachineScope ? shortcuts.UserFirst() : shortcuts.MachineFirst();
        }

        internal IEnumerable<RegistryWriteEntry> Translate(IEnumerable<RegistryWriteEntry> registryWriteEntries)
        {
            return _isMachineScope ? registryWriteEntries.UserFirst() : registryWriteEntries.MachineFirst();
        }

        internal bool IsAllowedToUninstallByCurrentUser()
        {
            // User-scope packages can always be removed; machine-scope ones need the caller to be
            // in the Administrators role.
            return !_isMachineScope || RunningUser.IsAdmin;
        }

        public override string ToString()
        {
            return _isMachineScope ? "Machine" : "User";
        }

        public bool IsUser => !_isMachineScope;

        public bool IsSharedDeployment(string packageId)
        {
            // This uses the same key test as IsDeployed, but looks for a SharedDeployment value
            // instead.
            var rootKey = Key.Create(Path.Combine(RegistryHive, "Software\\Fennetia\\AppAccelerator\\" + packageId));
            if (!rootKey.Exists())
            {
                return false;
            }

            return rootKey.Read("SharedDeployment") != null;
        }

        public string EulaChecksum(string packageId)
        {
            return RootKey(packageId).EulaChecksum();
        }

        public void EulaChecksum(string packageId, string checksum)
        {
            RootKey(packageId).EulaChecksum(checksum);
        }

        public string GetDeployDir(string packageId)
        {
            // Throws when no deploy directory is recorded, so callers such as LoadDeploymentTarget
            // fail early. One FennetiaRootKey is built for the check and a second one for the
            // read.
            if (!RootKey(packageId).HasDeployDir())
            {
                throw new InvalidOperationException($"{packageId} is not deployed in scope: {this}");
            }
            return RootKey(packageId).DeployDir();
        }

        public RootHive GetRootHive(string packageId)
        {
            // The key's hive is validated against this scope's flag, and every validation message
            // goes into the exception, joined by commas.
            var validationResult = RootKey(packageId).HasValidRootHive(_isMachineScope);
            if (!validationResult.IsValid)
            {
                throw new InvalidOperationException(string.Join(",", validationResult.ValidationMessages));
            }
            return RootKey(packageId).GetRootHive();
        }

        public string UsageLocation(string packageId)
        {
            var key = Key.Create(Path.Combine(RegistryHive, "Software\\Fennetia\\AppAccelerator\\" + packageId));
            if (!key.Exists())
            {
                return null;
            }

            // Returns null when the key is missing, when there is no UsageLocation value, or when
            // its object is null; otherwise returns the object's string form.
            return key.Read("UsageLocation")?.Object?.ToString();
        }

        public DeploymentTarget SharedDeploymentTarget(string sourceDirectory, PackageId id)
        {
            // A package already in this scope gets that message first. Only then is the opposite
            // scope checked, so a package present in both reports this scope.
            if (IsDeployed(id))
            {
                throw new InvalidOperationException($"{id} already deployed in scope: {this}");
            }
            var otherScope = _isMachineScope ? "User" : "Machine";
            if (IsDeployedInAnotherScope(id))
            {
                throw new InvalidOperationException($"{id} already deployed in another scope: {otherScope}");
            }
            return DeploymentTarget.Shared(RootKey(id), this, sourceDirectory, id);
        }

        public DeploymentTarget DedicatedDeploymentTarget(string deployDir, PackageId id)
        {
            if (IsDeployed(id))
            {
                throw new InvalidOperationException($"{id} already deployed in scope: {this}");
            }
            var otherScope = _isMachineScope ? "User" : "Machine";
            if (IsDeployedInAnotherScope(id))
            {
                throw new InvalidOperationException($"{id} already deployed in another scope: {otherScope}");
            }
            // The package id becomes the last folder: deployDir "D:\Apps\" with id "App1" gives
            // "D:\Apps\App1".
            deployDir = Path.Combine(deployDir.EnsureDoesNotEndWithSlash(), id);

            return DeploymentTarget.Dedicated(RootKey(id), this,  deployDir, id);
        }

        public DeploymentTarget LoadDeploymentTarget(PackageId id)
        {
            // The recorded deploy directory is reused, so a package without one throws
            // InvalidOperationException here.
            return DeploymentTarget.Load(RootKey(id), this, GetDeployDir(id), id);
        }

        /// <summary>
        /// Every per-package registry lookup uses
        /// &lt;hive&gt;\Software\Fennetia\AppAccelerator\&lt;id&gt;.
        /// </summary>
        private FennetiaRootKey RootKey(string id)
        {
            return new FennetiaRootKey(Path.Combine(RegistryHive, "Software\\Fennetia\\AppAccelerator\\" + id));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            // Only the flag is compared, which for the two existing instances amounts to identity.
            return _isMachineScope.Equals(((DeploymentScope) obj)._isMachineScope);
        }

        public override int GetHashCode()
        {
            return _isMachineScope.GetHashCode();
        }
    }
}
