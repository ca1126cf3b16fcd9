/*
 * Builds a fixed managed COM+ sample component: a machine-scope class registration for one CLSID,
 * plus a COM+ catalog entry under the component name. Create picks the registry view and
 * sandboxing mode from the requested bitness and the OS. Install writes the registry keys before
 * adding the component to the given COM+ application, and Uninstall removes it from the
 * application before deleting the keys.
 */
using System;
using Fennetia.Container.Core.Com.Visitors;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Com {
    internal class SampleComPlusComponent {
        private const string ComponentName = "Fennetia.SampleCOMPlusComponent";
        private readonly ClassRegistration _registration;
        private readonly ComPlusComponent _component;

        private SampleComPlusComponent(ClassRegistration registration, ComPlusComponent component) {
            _registration = registration;
            _component = component;
        }

        public static SampleComPlusComponent Create(bool is64Bit) {
            // A 64-bit component uses the native CLSID keys and SandboxingModes_Inherit; a 32-bit
            // one uses the Wow6432Node keys on a 64-bit OS and the native keys on a 32-bit OS,
            // both with SandboxingModes_NotInherit.
            if (is64Bit) {
                return new SampleComPlusComponent(RegistryKeys(), ComPlusComponent.ManagedComponent(ClassId, ComponentName, SandboxingModes.SandboxingModes_Inherit));    
            }

            if (Environment.Is64BitOperatingSystem) {
                return new SampleComPlusComponent(WowRegistryKeys(), ComPlusComponent.ManagedComponent(ClassId, ComponentName, SandboxingModes.SandboxingModes_NotInherit));
            }

            return new SampleComPlusComponent(RegistryKeys(), ComPlusComponent.ManagedComponent(ClassId, ComponentName, SandboxingModes.SandboxingModes_NotInherit));
        }

        /// <summary>
        /// Registry keys are written at machine scope before the component is added to the
        /// application under appKey.
        /// </summary>
        public void Install(COMAdmin.COMAdminCatalogCollection apps, string appKey, IVariableExpander e) {
            _registration.Register(DeploymentScope.Machine, e);
            _component.AddToApp(apps, appKey, e);
        }

        public void Uninstall(COMAdmin.COMAdminCatalogCollection apps, string appKey, IVariableExpander e) {
            // The reverse of Install: the component with ClassId leaves the application's
            // component collection before its registry keys are deleted.
            ComPlusCatalogApi.RemoveComponent(ComPlusCatalogApi.Components(apps, appKey), ClassId);
            _registration.Uninstall(DeploymentScope.Machine, e);
        }

        /// <summary>
        /// Same three keys as RegistryKeys but under Wow6432Node, the registry view 32-bit
        /// processes see on a 64-bit OS.
        /// </summary>
        private static ClassRegistration WowRegistryKeys() {
            ClassRegistration reg = ClassRegistration.Wow(ClassId, RegistryHive.LocalMachine);
            reg.Add(WowComKey(ClassId));
            // mscoree.dll as in-process server lets the .NET runtime load the managed class.
            reg.Add(WowInprocKey(ClassId, "mscoree.dll"));
            reg.Add(WowProgIdKey(ClassId, ComponentName));
            return reg;
        }

        private static ClassRegistration RegistryKeys() {
            ClassRegistration reg = ClassRegistration.NonWow(ClassId, RegistryHive.LocalMachine);
            reg.Add(ComKey(ClassId));
            reg.Add(InprocKey(ClassId, "mscoree.dll"));
            reg.Add(ProgIdKey(ClassId, ComponentName));
            return reg;
        }

        /// <summary>
        /// Each key builder creates one key carrying only an unnamed default string value.
        /// </summary>
        private static ComKey WowComKey(Guid guid) {
            // The CLSID's default value holds this fixed name, while its ProgId subkey holds the
            // component name.
            var value = new RegistryValue("", RegistryValueKind.String, "ContainerTest.COMServer");
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\Wow6432Node\CLSID\{{{guid}}}"),
                new[] {value});
        }

        private static ComKey WowInprocKey(Guid guid, string inprocServer) {
            var value = new RegistryValue("", RegistryValueKind.String, inprocServer);
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\Wow6432Node\CLSID\{{{guid}}}\InprocServer32"),
                new[] { value });
        }

        private static ComKey WowProgIdKey(Guid guid, string progId) {
            var value = new RegistryValue("", RegistryValueKind.String, progId);
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\Wow6432Node\CLSID\{{{guid}}}\ProgId"),
                new[] { value });
        }

        private static ComKey ComKey(Guid guid) {
            var value = new RegistryValue("", RegistryValueKind.String, "ContainerTest.COMServer");
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\CLSID\{{{guid}}}"),
                new[] { value });
        }

        private static ComKey InprocKey(Guid guid, string inprocServer) {
            var value = new RegistryValue("", RegistryValueKind.String, inprocServer);
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\CLSID\{{{guid}}}\InprocServer32"),
                new[] { value });
        }

        private static ComKey ProgIdKey(Guid guid, string progId) {
            var value = new RegistryValue("", RegistryValueKind.String, progId);
            return new ComKey(
                new Path(
                    RegistryHive.LocalMachine,
                    $@"SOFTWARE\Classes\CLSID\{{{guid}}}\ProgId"),
                new[] { value });
        }

        /// <summary>
        /// Fixed CLSID shared by the registry keys, the COM+ component and the removal in
        /// Uninstall.
        /// </summary>
        private static readonly Guid ClassId = Guid.Parse("CC709FE2-CCBE-4277-BD8A-D2FB2368DD9F");

    }
}
