/*
 * Models one COM AppID's registry subtree, rooted at software\classes\appid\{guid} in a given
 * hive, as a ComKey tree that callers fill through CanAdd and Add. Virtualize, RemoveInvalidValues
 * and Merge each return a new AppRegistration built from a transformed or cloned tree, while Add
 * changes the existing one. Register and Uninstall write or delete that tree, prefixing each path
 * with the hive of the deployment scope.
 */
using System;
using System.Linq;
using log4net;
using Microsoft.Win32;
using Fennetia.Container.Core.Com.Visitors;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Path = Fennetia.Container.Core.Registry.Path;

namespace Fennetia.Container.Core.Com
{
    internal class AppRegistration
    {
        private readonly ComKey _rootKey;

        public Guid AppId { get; }

        private AppRegistration(Guid appId, ComKey comKey)
        {
            AppId = appId;
            _rootKey = comKey;
        }

        public AppRegistration(Guid appId, RegistryHive hive)
        {
            AppId = appId;
            // The triple braces emit literal braces, so the key name is the GUID wrapped in
            // braces.
            _rootKey = new ComKey(new Path(hive, $@"software\classes\appid\{{{appId}}}"), Enumerable.Empty<RegistryValue>());
        }

        public bool CanAdd(ComKey comKey)
        {
            return _rootKey.CanAdd(comKey);
        }

        public void Add(ComKey comKey)
        {
            _rootKey.Add(comKey);
        }

        public AppRegistration Virtualize(string packageId)
        {
            return new AppRegistration(
                AppId.Virtualise(packageId),
                _rootKey.Transform(new AppIdKeyVirtualisationVisitor(packageId)));
        }

        public void Register(DeploymentScope scope, IVariableExpander expander)
        {
            Log.Debug($"Deployed {_rootKey}");
            _rootKey.Write(expander, new PathTransformPrefix(Path.Create(scope.RegistryHive)));
        }

        public AppRegistration RemoveInvalidValues(DeploymentScope scope)
        {
            IComKeyTransformation transformer;
            // User scope and machine scope strip different sets of values, each through its own
            // visitor.
            if (scope.IsUser)
            {
                transformer = new RemoveAppUserValuesVisitor();
            }
            else
            {
                transformer = new RemoveAppMachineValuesVisitor();
            }
            return new AppRegistration(AppId, _rootKey.Transform(transformer));
        }

        public void Uninstall(DeploymentScope scope, IVariableExpander expander)
        {
            _rootKey.Delete(expander, new PathTransformPrefix(Path.Create(scope.RegistryHive)));
        }

        public bool CanMerge(AppRegistration next)
        {
            // Besides the AppId, both roots must agree on being WOW keys; Merge itself checks only
            // the AppId.
            return AppId.Equals(next.AppId) && _rootKey.IsWow == next._rootKey.IsWow;
        }

        public AppRegistration Merge(AppRegistration next)
        {
            if (!AppId.Equals(next.AppId))
            {
                throw new InvalidOperationException($"Cannot merge {this} with {next}. Not same AppId");
            }
            // When only next lives under CurrentUser, the call is swapped so the CurrentUser
            // registration becomes the base and its hive wins in the result.
            if (next._rootKey.Hive == RegistryHive.CurrentUser)
            {
                if (!_rootKey.Hive.Equals(next._rootKey.Hive))
                {
                    return next.Merge(this);
                }
            }
            // The clone leaves this instance unchanged; next's keys are moved into the base hive
            // before being added to it.
            var keyClone = _rootKey.DeepClone();
            var visitor = new HiveVisitor(_rootKey.Hive);
            next._rootKey.Accept(visitor);
            keyClone.Add(next._rootKey.Transform(new HiveVisitor(_rootKey.Hive)));
            return new AppRegistration(AppId, keyClone);
        }


        private static readonly ILog Log = LogManager.GetLogger("AppRegistration");
    }
}
