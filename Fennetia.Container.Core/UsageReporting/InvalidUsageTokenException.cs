/*
 * Declares two serializable exceptions that carry only a message, and the file variant can also
 * wrap the exception that caused it.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.UsageReporting
{
    [Serializable]
    public class InvalidUsageTokenException: Exception
    {
        public InvalidUsageTokenException(string message) : base(message) { }
        /// <summary>
        /// Serialization constructor that rebuilds the exception, message included, from stored
        /// serialization data when it is deserialized.
        /// </summary>
        protected InvalidUsageTokenException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidUsageTokenFileException : Exception
    {
        public InvalidUsageTokenFileException(string message) : base(message) { }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public InvalidUsageTokenFileException(string message, System.Exception e) : base(message, e) { }

        protected InvalidUsageTokenFileException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
