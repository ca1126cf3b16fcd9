/*
 * Exception type that carries a message and, optionally, a wrapped inner exception.
 */
using System;
using log4net;

namespace Fennetia.Container.Core.Services
{
    public class InvalidServiceException : Exception
    {
        public InvalidServiceException(string s) : base(s)
        {
        }

        /// <summary>
        /// Passes e to the base class as InnerException, so the underlying failure is kept.
        /// </summary>
        public InvalidServiceException(string s,Exception e) : base(s,e)
        {
        }

    }

}
