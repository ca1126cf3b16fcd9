/*
 * Carries the deployment target to validation handlers and collects their results. Each Add
 * combines a result into Result, which starts as Success.
 */
using System;

namespace Fennetia.Container.Core
{
    public class ValidationEventArgs : EventArgs
    {
        public IDeploymentTarget DeploymentTarget { get; }
        public ValidationResult Result { get; private set; } = ValidationResult.Success;

        public ValidationEventArgs(IDeploymentTarget deploymentTarget)
        {
            DeploymentTarget = deploymentTarget;
        }

        public void Add(ValidationResult validationResult)
        {
            Result = Result.Add(validationResult);
        }
    }
}
