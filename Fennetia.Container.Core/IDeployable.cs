/*
 * Three capability contracts for package parts: deploy and remove take the scope, an expander, an
 * id and the package directory, while run takes only an expander.
 */
using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core
{
    public interface IDeployable
    {
        void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory);
    }

    public interface IRemovable
    {
        void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory);
    }

    public interface IRunnable
    {
        void Run(IVariableExpander variableExpander);
    }
}
