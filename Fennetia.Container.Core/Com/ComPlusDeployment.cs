/*
 * Deploys and removes COM+ applications together with their COM class registrations and registry
 * keys. An app's registrations are the class registrations that one of its components references
 * by class id and DLL path. For a 32-bit app on 64-bit Windows, these are converted with ToWow.
 * Deploy registers the classes and then installs the app with a launcher command line. Uninstall
 * removes the app, then unregisters the classes, then deletes type-library and interface keys.
 * Validate gathers configuration problems as a result, while ValidateEnvironment throws when
 * something is already present on the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using DeploymentValidationException = Fennetia.Container.Core.Exceptions.DeploymentValidationException;

namespace Fennetia.Container.Core.Com
{
    internal class ComPlusDeployment : IDeployable, IRemovable
    {
        private readonly IEnumerable<ComPlusApp> _comPlusApps;
        private readonly IEnumerable<ClassRegistration> _classRegistrations;
        private readonly IEnumerable<ComTypeLibKey> _typeLibKeys;
        private readonly IEnumerable<ComInterfaceKey> _interfaceKeys;

        /// <summary>
        /// The sequences are stored as given. Registrations filters _classRegistrations again for
        /// each app, so a lazily evaluated source is enumerated each time.
        /// </summary>
        public ComPlusDeployment(IEnumerable<ComPlusApp> comPlusApps, IEnumerable<ClassRegistration> classRegistrations,
            IEnumerable<ComTypeLibKey> typeLibKeys, IEnumerable<ComInterfaceKey> interfaceKeys)
        {
            _comPlusApps = comPlusApps;
            _classRegistrations = classRegistrations;
            _typeLibKeys = typeLibKeys;
            _interfaceKeys = interfaceKeys;
        }

        /// <summary>
        /// The id is ignored, and packageDirectory becomes the directory that holds the launcher
        /// executables.
        /// </summary>
        public void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            Deploy(deployScope, variableExpander, packageDirectory);
        }

        public void Deploy(DeploymentScope scope, IVariableExpander e, string aavDir)
        {
            foreach (var app in _comPlusApps)
            {
                var registrations = Registrations(app, e).ToArray();
                // A 32-bit app on a 64-bit OS gets the ToWow form of its registrations, both when
                // registering here and when uninstalling.
                if (app.Is32Bit && Environment.Is64BitOperatingSystem)
                {
                    registrations = registrations.Select(r => r.ToWow()).ToArray();
                }

                foreach (var r in registrations)
                {
                    r.Register(scope, e);
                }

                // For example, with aavDir C:\pkg and a 32-bit app on 64-bit Windows, this gives
                // "C:\pkg\AavLauncher32.exe" /Wait /ContainerRun C:\Windows\SysWow64\Dllhost.exe,
                // with the quotes around the launcher path.
                var debugger = DebuggerPath(app, aavDir) + " " + DllHostPath(app);

                app.Install(debugger, e);
            }
        }

        public void Uninstall(DeploymentScope scope, IVariableExpander e)
        {
            foreach (var app in _comPlusApps)
            {
                var registrations = Registrations(app, e).ToArray();
                if (app.Is32Bit && Environment.Is64BitOperatingSystem)
                {
                    registrations = registrations.Select(r => r.ToWow()).ToArray();
                }

                // The app is removed from COM+ before its class registrations are removed. Its
                // type-library and interface keys are deleted last.
                app.Uninstall();
                foreach (var r in registrations)
                {
                    r.Uninstall(scope, e);
                }

                app.Delete(_typeLibKeys, scope, e);
                app.Delete(_interfaceKeys, scope, e);
            }
        }

        /// <summary>
        /// A 64-bit app gets the 64-bit launcher. Every other app, including one with an
        /// unrecognised bitness, gets the 32-bit launcher.
        /// </summary>
        private string DebuggerPath(ComPlusApp app, string aavDir)
        {
            var launcher = "AavLauncher32.exe";
            if (app.Is64Bit)
            {
                launcher = "AavLauncher64.exe";
            }

            return $"\"{Path.Combine(aavDir, launcher)}\" /Wait /ContainerRun";
        }

        private string DllHostPath(ComPlusApp app)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // SysWow64 is chosen only for a 32-bit app on a 64-bit OS. Both paths are fixed
                // under C:\Windows.
                return app.Is32Bit ? @"C:\Windows\SysWow64\Dllhost.exe" : @"C:\Windows\System32\Dllhost.exe";
            }

            return @"C:\Windows\System32\Dllhost.exe";
        }

        /// <summary>
        /// An instance with no apps, registrations or keys, so deploying, removing and validating
        /// it do nothing.
        /// </summary>
        public static readonly ComPlusDeployment Empty = new ComPlusDeployment(Enumerable.Empty<ComPlusApp>(),
            Enumerable.Empty<ClassRegistration>(), Enumerable.Empty<ComTypeLibKey>(),
            Enumerable.Empty<ComInterfaceKey>());

        /// <summary>
        /// Collects the results of the registration, type-library and interface checks for every
        /// app.
        /// </summary>
        public ValidationResult Validate(IVariableExpander e)
        {
            var vr = ValidationResult.Success;
            foreach (var app in _comPlusApps)
            {
                vr = vr.Add(ValidateRegistrations(app, e));
                vr = vr.Add(app.Validate(_typeLibKeys));
                vr = vr.Add(app.Validate(_interfaceKeys));
            }

            return vr;
        }

        public void ValidateEnvironment(IVariableExpander e)
        {
            foreach (var app in _comPlusApps)
            {
                // Throws for the first app that already has an existing registration. The app's
                // own installed state is checked only after that.
                var registration = Registrations(app, e).FirstOrDefault(r => r.Exists(e));
                if (registration != null)
                {
                    throw new DeploymentValidationException($"COM+ component {registration.Clsid} is already deployed.");
                }

                if (app.IsInstalled)
                {
                    throw new DeploymentValidationException($"COM+ app {app.Name} is already installed.");
                }
            }
        }

        /// <summary>
        /// Returns at the first rule that fails. For example, a native and a WoW registration with
        /// the same CLSID fail the duplicate check before bitness or hive are looked at.
        /// </summary>
        private ValidationResult ValidateRegistrations(ComPlusApp app, IVariableExpander e)
        {
            var registrations = _classRegistrations.Where(c => app.HasReference(c, e)).ToList();

            if (!registrations.Any())
            {
                return ValidationResult.Failure("Can't find COM registry keys for COMPlusApp " + app.Name,
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]);
            }

            if (HaveSameClassId(registrations))
            {
                return ValidationResult.Failure("Found multiple (possible WOW and NonWow) COM registry keys for the COMPlusApp " + app.Name,
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]);
            }

            // A 64-bit app needs native registrations, so it fails when all of them are WoW.
            if (registrations.All(r => r.IsWow) && app.Is64Bit)
            {
                return ValidationResult.Failure(
                    "Only WoW COM registry keys are provided for 64 bit COMPlusApp " + app.Name,
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]);
            }

            // Rejects any registration under HKEY_CURRENT_USER.
            if (registrations.Any(r => r.HasHive(Microsoft.Win32.RegistryHive.CurrentUser)))
            {
                return ValidationResult.Failure("COMPlus application " + app.Name +
                                                " has references to registry keys under HKCU instead of HKLM",
                    Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComRegistryKeys]);
            }

            return ValidationResult.Success;
        }

        private IEnumerable<ClassRegistration> Registrations(ComPlusApp app, IVariableExpander e)
        {
            return _classRegistrations.Where(c => app.HasReference(c, e)).ToList();
        }

        private bool HaveSameClassId(IEnumerable<ClassRegistration> registrations)
        {
            // Returns true when any CLSID occurs more than once, for example {A, A, B}.
            return registrations.GroupBy(r => r.Clsid).Any(g => g.Count() > 1);
        }

        /// <summary>
        /// The id and packageDirectory are ignored, because Uninstall needs only the scope and the
        /// expander.
        /// </summary>
        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            Uninstall(deployScope, variableExpander);
        }

        /// <summary>
        /// Has the same empty contents as Empty but is a separate instance.
        /// </summary>
        public static readonly ComPlusDeployment Disabled = new ComPlusDeployment(Enumerable.Empty<ComPlusApp>(),
            Enumerable.Empty<ClassRegistration>(), Enumerable.Empty<ComTypeLibKey>(),
            Enumerable.Empty<ComInterfaceKey>());
    }
}
