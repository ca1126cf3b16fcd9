using System;
using JetBrains.Annotations;

namespace Fennetia.Container.Core
{
    /// <summary>
    ///     Provides arguments to a WorkflowFailed event
    /// </summary>
    [PublicAPI]
    public class WorkflowFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the exception given to the constructor as is; null is not rejected.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        ///     Constructor to create a new event instance
        /// </summary>
        /// <param name="exception">The exception associated with the event</param>
        public WorkflowFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
