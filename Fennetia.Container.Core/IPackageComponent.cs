using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core
{
    /// <summary>
    /// One part of a package. Configure finds its files, Register adds its command-line options,
    /// and each Register method hooks it into a workflow.
    /// </summary>
    public interface IPackageComponent
    {
        ValidationResult Configure(IPackageDirectory packageDirectory);
        void Register(Fclp.IFluentCommandLineParser commandLineParser);
        ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target);
        ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target);
        ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target);
        ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, IVariableExpander expander, IDeploymentTarget deploymentTarget);
    }
}
