/*
 * Exception for a program run that timed out, carrying only a message; the protected constructor
 * supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.DeploymentScript
{
    [Serializable]
    public class RunProgramTimeoutException : Exception
    {
        public RunProgramTimeoutException(string message) : base(message)
        {
        }

        protected RunProgramTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
