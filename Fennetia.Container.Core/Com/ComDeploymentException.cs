/*
 * Exception type with the standard constructor set, including the serialization constructor that
 * the Serializable attribute relies on.
 */
using System;

namespace Fennetia.Container.Core.Com
{
    [Serializable]
    public class ComDeploymentException : Exception
    {
        public ComDeploymentException()
        {
        }

        public ComDeploymentException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException, so its stack trace stays available.
        /// </summary>
        public ComDeploymentException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data when it is deserialized.
        /// </summary>
        protected ComDeploymentException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context)
        { }
    }
}
