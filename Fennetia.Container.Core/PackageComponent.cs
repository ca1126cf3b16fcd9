/*
 * Gives package components a base class where every hook succeeds and does nothing, so a subclass
 * overrides only the stages it takes part in. Configure receives the package directory. The
 * Register methods receive the deploy, uninstall, update or run workflows together with the
 * deployment target, and a subclass subscribes handlers to them, as FileCopyComponent does. Each
 * hook returns a ValidationResult, and the defaults return Success.
 */
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.DeploymentScript;
using Fennetia.Container.Core.EnvironmentVariables;
using Fennetia.Container.Core.Eulas;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.DeployAccessToken;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Fennetia.Container.Core.Licensing.PackageAuthorisation;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Metadata;
using Fennetia.Container.Core.ProgData;
using Fennetia.Container.Core.UsageReporting;
using Microsoft.Experimental.IO;
using Fennetia.Container.Core.AddRemoveProgram;
using Fennetia.Container.Core.AppRegistry;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.FileAssociations;
using Fennetia.Container.Core.Programs;
using Fennetia.Container.Core.Services;
using Fennetia.Container.Core.Shortcuts;
using log4net;

namespace Fennetia.Container.Core
{
    public abstract class PackageComponent : IPackageComponent
    {
        public virtual ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            return ValidationResult.Success;
        }

        /// <summary>
        /// Lets a component add its own command-line options; the default adds none.
        /// </summary>
        public virtual void Register(Fclp.IFluentCommandLineParser commandLineParser)
        {
        }

        public virtual ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            return ValidationResult.Success;
        }

        public virtual ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            return ValidationResult.Success;
        }

        /// <summary>
        /// Update gets both the uninstall and the deploy workflow, and each component decides which
        /// to hook; FileCopyComponent hooks only the deploy workflow.
        /// </summary>
        public virtual ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            return ValidationResult.Success;
        }

        /// <summary>
        /// Run gets the run conditions and a variable expander instead of the package directory.
        /// </summary>
        public virtual ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, IVariableExpander expander, IDeploymentTarget deploymentTarget)
        {
            return ValidationResult.Success;
        }
    }
}
