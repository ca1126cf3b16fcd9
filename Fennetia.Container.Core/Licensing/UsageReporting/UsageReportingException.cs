/*
 * Exception type for usage-reporting failures, optionally wrapping the underlying cause.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    [Serializable]
    public class UsageReportingException : Exception
    {
        public UsageReportingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the original failure as InnerException, so its type and stack trace are preserved.
        /// </summary>
        public UsageReportingException(string message, Exception e) : base(message, e)
        {
        }

        protected UsageReportingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
