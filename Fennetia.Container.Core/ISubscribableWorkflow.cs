using System;

namespace Fennetia.Container.Core
{
    /// <summary>
    /// The phase events of a workflow that components and targets subscribe to.
    /// </summary>
    public interface ISubscribableWorkflow
    {
        event EventHandler<WorkflowFailedEventArgs> OnFailed;
        event EventHandler OnStarted;
        event EventHandler OnFinished;
        event EventHandler<ValidationEventArgs> OnValidationStarted;
        event EventHandler<ValidationEventArgs> OnValidationFinished;
        event EventHandler<DeploymentEventArgs> OnExecuteStarted;
        event EventHandler<DeploymentEventArgs> OnExecuteFinished;
    }
}
