/*
 * Exception type for an invalid licence; it carries only a message, with no inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.Licensing
{
    [Serializable]
    public class InvalidLicenceException : Exception
    {
        public InvalidLicenceException(string message) : base(message)
        {
        }

        /// <summary>
        /// Used by the serialization runtime to rebuild the exception.
        /// </summary>
        protected InvalidLicenceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
