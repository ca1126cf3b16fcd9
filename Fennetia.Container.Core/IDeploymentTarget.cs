/*
 * Declares the target that package components hand their parts to. Its properties expose the
 * deployment scope, two variable expanders and the files, services, shortcuts, script and
 * file-association keys collected so far. Each Add, Deploy, Remove and Run call comes in a single
 * and an enumerable form. The remaining methods manage the package's registry state, its guard and
 * tokens, deployment records and the stored usage location.
 */
using System.Collections.Generic;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Shortcuts;
using Fennetia.Container.Core.UsageReporting;

namespace Fennetia.Container.Core
{
    /// <summary>
    /// Where a package is deployed to: the components copy, deploy, remove and run their parts
    /// through it.
    /// </summary>
    public interface IDeploymentTarget
    {
        DeploymentScope DeployScope { get; }
        IVariableExpander VariableExpander { get; }
        IVariableExpander RootHiveExpander { get; }
        IEnumerable<IPackageFile> PackageFiles { get; }
        IEnumerable<Services.Service> Services { get; }
        IEnumerable<Shortcut> Shortcuts { get; }
        DeploymentScript.DeploymentScript DeploymentScript { get; }
        IEnumerable<RegistryWriteEntry> FileAssociationsKeys { get; }

        void Add(UsageToken usageToken, string usageTokenName);
        void Add(PackageFolder packageFolder);
        void Copy(IPackageFile packageFile);
        void Deploy(IDeployable deployable);
        void Deploy(IEnumerable<IDeployable> deployables);
        void Remove(IRemovable removable);
        void Remove(IEnumerable<IRemovable> removables);
        /// <summary>
        /// Unlike deploy and remove, a run gets its expander per call instead of relying on the
        /// VariableExpander property.
        /// </summary>
        void Run(IRunnable runnable, IVariableExpander runVariableExpander);
        void Run(IEnumerable<IRunnable> runnables, IVariableExpander runVariableExpander);

        RootHive RootHive();
        bool ShouldWriteRegistryOnDeploy();
        ComDeploymentFile ComDeploymentsFile();
        ComRegistryKeysFile ComRegistryKeyFile();
        void RemovePackageKeyFor(string sid);
        void EndGuard();
        void RemoveRunToken();
        void RemoveToken();
        void RecordDeploymentDone();
        void RecordUninstallAttempted();
        /// <summary>
        /// PersistUsageLocation, UsageLocation and RemoveUsageLocation store, read and clear the
        /// same single value.
        /// </summary>
        void PersistUsageLocation(string usageLocation);
        void RemoveUsageLocation();
        string UsageLocation();
    }
}
