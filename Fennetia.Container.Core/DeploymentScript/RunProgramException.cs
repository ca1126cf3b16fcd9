/*
 * Exception for a program that failed to start or wait, keeping the original error as its inner
 * exception; the protected constructor supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.DeploymentScript
{
    [Serializable]
    public class RunProgramException : Exception
    {
        public RunProgramException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RunProgramException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
