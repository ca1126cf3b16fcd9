using System;

namespace Fennetia.Container.Core.Exceptions
{
    /// <summary>
    /// Thrown when a workflow's validation fails; ErrorCode is the first code the failure carried.
    /// </summary>
    [Serializable]
    public class DeploymentValidationException : Exception
    {
        public DeploymentValidationException(string message, int errorCode = -1) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
