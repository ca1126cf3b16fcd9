/*
 * Declares a serializable exception that carries a caller-supplied message and adds no fields of
 * its own.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Fennetia.Container.Core.Licensing.API
{
    [Serializable()]
    public class LicenseApiException : System.Exception
    {
        public LicenseApiException(string message) : base(message) { }
        /// <summary>
        /// Deserialization constructor that rebuilds the exception from stored serialization data.
        /// </summary>
        protected LicenseApiException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
