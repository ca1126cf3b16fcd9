/*
 * Describes one COM+ application loaded from configuration: a property bag plus a collection of
 * components that hold most of the per-component work. Validate checks the application directory,
 * required properties, proxy flag and identity, then defers to the components. Install creates the
 * application in the COM+ catalog through COMAdmin in three steps: write the settable properties
 * and save, add the components by application key, then write the post-install properties and save
 * again. Uninstall and IsInstalled work through ComPlusCatalogApi by Id only, so they do not
 * depend on the loaded properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Fennetia.Container.Core.ContainerVariables;
using Microsoft.Experimental.IO;
using COMAdmin;

namespace Fennetia.Container.Core.Com
{
    class ComPlusApp
    {
        private const string AppDirectoryProperty = "ApplicationDirectory";
        private const string ApplicationProxyProperty = "ApplicationProxy";
        private const string ActivationProperty = "Activation";
        private const string IdentityProperty = "Identity";

        /// <summary>
        /// The Activation property value for which IsServerApplication is true; with any other
        /// value CommandLine returns an empty string.
        /// </summary>
        private const int ServerActivation = 1;

        /// <summary>
        /// Identity names are compared ignoring case, so "interactive user" is accepted as well.
        /// </summary>
        private static readonly HashSet<string> SupportedIdentities = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { "Interactive User", @"NT AUTHORITY\LocalService", @"NT AUTHORITY\NetworkService" };

        /// <summary>
        /// Keys in this set are filtered out of the first property write in Install.
        /// ApplicationDirectory, Changeable and Deleteable are written later by
        /// SetPostInstallProperties, and this class never writes the rest.
        /// </summary>
        private static readonly HashSet<string> NotSettableAppsProperties = new HashSet<string> { "IsSystem", "ApplicationProxy", "AppPartitionID", "ServiceName", "CommandLine", "Changeable", "Deleteable", "ApplicationDirectory" };
        private static readonly HashSet<string> PostInstallProperties = new HashSet<string> { "Changeable", "Deleteable" };
        /// <summary>
        /// Validate checks for these keys before the ApplicationProxy and Identity getters index
        /// Properties, because those getters throw KeyNotFoundException on a missing key.
        /// </summary>
        private static readonly HashSet<string> RequiredProperties = new HashSet<string> { "ApplicationProxy", "Activation", "Identity" };

        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        private readonly ComPlusComponents _components = new ComPlusComponents();

        public ComPlusApp(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public IEnumerable<ComPlusComponent> Components { get { return _components; } }

        public bool Is64Bit { get { return _components.Are64Bit; } }

        public bool Is32Bit { get { return _components.Are32Bit; } }

        /// <summary>
        /// A missing or null ApplicationDirectory value is passed to the expander as an empty
        /// string rather than skipped.
        /// </summary>
        private string ApplicationDirectory(IVariableExpander expander)
        {
            var path = string.Empty;
            if (Properties.TryGetValue(AppDirectoryProperty, out var value))
                path = (string)value ?? string.Empty;
            return expander.Expand(path);
        }

        public void Add(ComPlusComponent comPlusComp)
        {
            _components.Add(comPlusComp);
        }

        /// <summary>
        /// A registration that is not an in-process server never matches, whatever the components
        /// contain.
        /// </summary>
        public bool HasReference(ClassRegistration registration, IVariableExpander e)
        {
            return registration.IsInProcServer && _components.HasReferences(registration, e);
        }

        /// <summary>
        /// IsServerApplication reads Activation directly, so a missing key throws here unless
        /// Validate has rejected the app first.
        /// </summary>
        public void Install(string dllHost, IVariableExpander expander)
        {
            var catalog = new COMAdminCatalog();
            COMAdminCatalogCollection apps = (COMAdminCatalogCollection)catalog.GetCollection("Applications");
            apps.Populate();
            // The new catalog object's Key is read before the first SaveChanges and is passed into
            // the command line.
            COMAdminCatalogObject app = (COMAdminCatalogObject)apps.Add();
            app["ID"] = Id.ToString("B");
            app["Name"] = Name;
            app["CommandLine"] = CommandLine(dllHost, app.Key);
            var applicationProperties = Properties.Where(p => !NotSettableAppsProperties.Contains(p.Key));
            ComPlusCatalogApi.SetProperties(app, applicationProperties);

            // The app is saved before its components are added, because AddToApp locates the
            // application by its key.
            apps.SaveChanges();

            AddComponents(apps, app, expander);
            // Runs after the components are in place. The application directory and the
            // Changeable/Deleteable values go in with a second SaveChanges.
            SetPostInstallProperties(apps, app, expander);
        }

        private void SetPostInstallProperties(COMAdminCatalogCollection apps, COMAdminCatalogObject app, IVariableExpander e)
        {
            var properties = new Dictionary<string, object>();
            foreach (var p in Properties.Where(p => PostInstallProperties.Contains(p.Key)))
                properties.Add(p.Key, p.Value);
            properties.Add(AppDirectoryProperty, ApplicationDirectory(e));
            ComPlusCatalogApi.SetProperties(app, properties);

            apps.SaveChanges();
        }

        private string CommandLine(string dllHost, string appKey)
        {
            if (!IsServerApplication)
                return string.Empty;
            // With a dllHost of "dllhost.exe" and a key of "{K}", the result is "dllhost.exe
            // /ProcessId:{K}".
            return dllHost + " /ProcessId:" + appKey;
        }

        /// <summary>
        /// The stored value must be a boxed int, since the cast throws for any other type.
        /// </summary>
        private bool IsServerApplication { get { return (int)Properties[ActivationProperty] == ServerActivation; } }

        private bool ApplicationProxy { get { return (bool)Properties[ApplicationProxyProperty]; } }

        private string Identity { get { return (string)Properties[IdentityProperty]; } }

        public void Uninstall()
        {
            ComPlusCatalogApi.DeleteApp(Id);
        }

        public bool IsInstalled { get { return ComPlusCatalogApi.FindApp(Id) != null; } }

        private void AddComponents(COMAdminCatalogCollection apps, COMAdminCatalogObject app, IVariableExpander expander)
        {
            try
            {
                _components.AddToApp(apps, (string)app.Key, expander);
            }
            catch (COMException e)
            {
                // The catalog's error details are read from a fresh COMAdminCatalog and put into
                // the exception message, and the original COMException is kept as the inner
                // exception.
                var msg = ComPlusCatalogApi.Errors(new COMAdminCatalog());
                var message = $"Failed to install components for COM+ app {app.Key}. Error={msg}";
                throw new ComPlusException(message, e);
            }
        }

        /// <summary>
        /// A directory that expands to an empty string passes the first check. The remaining checks
        /// stop at the first failure, so the component checks run only when every app-level rule
        /// holds.
        /// </summary>
        public void Validate(IVariableExpander e)
        {
            var appDir = ApplicationDirectory(e);
            if (!String.IsNullOrEmpty(appDir) && !LongPathDirectory.Exists(appDir))
            {
                throw new ComPlusException("The application directory " + appDir + " for COM+ app " + Name + " does not exist.");
            }
            if (!RequiredProperties.All(n => Properties.ContainsKey(n)))
            {
                throw new ComPlusException("COM+ application " + Name + " does not contain required properties. Required properties are " + string.Join(",", RequiredProperties));
            }
            if (ApplicationProxy)
            {
                throw new ComPlusException("COM+ application " + Name + " is a proxy and compatibility package does not support the deployment of proxy.");
            }
            if (!SupportedIdentities.Contains(Identity))
            {
                throw new ComPlusException("COM+ application " + Name + " can't be deployed with " + Identity + ". Please change the identity to one of following identities - " + string.Join(",", SupportedIdentities) + " and configure it post deployment.");
            }
            _components.Validate(this, e);
        }

        /// <summary>
        /// Type library and interface checks return a result instead of throwing, and all of the
        /// work is done by the components.
        /// </summary>
        public ValidationResult Validate(IEnumerable<ComTypeLibKey> typeLibKeys)
        {
            return _components.Validate(typeLibKeys);
        }

        public ValidationResult Validate(IEnumerable<ComInterfaceKey> interfaceKeys)
        {
            return _components.Validate(interfaceKeys);
        }


        /// <summary>
        /// Both Delete overloads only forward to the components; the application's own catalog
        /// entry is left untouched.
        /// </summary>
        public void Delete(IEnumerable<ComTypeLibKey> typeLibKeys, DeploymentScope scope, IVariableExpander e)
        {
            _components.Delete(typeLibKeys, scope, e);
        }

        public void Delete(IEnumerable<ComInterfaceKey> interfaceKeys, DeploymentScope scope, IVariableExpander e)
        {
            _components.Delete(interfaceKeys, scope, e);
        }

    }
}
