using System;

namespace Fennetia.Container.Core
{
    public class DeploymentEventArgs : EventArgs
    {
        public DeploymentEventArgs(IDeploymentTarget deploymentTarget)
        {
            DeploymentTarget = deploymentTarget;
        }

        public IDeploymentTarget DeploymentTarget { get; }
    }

    /// <summary>
    /// Calculates the package hash when invoked; it is not cached.
    /// </summary>
    public delegate string PackageHashFunc();
}
