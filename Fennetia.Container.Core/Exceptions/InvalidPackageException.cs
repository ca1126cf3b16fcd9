/*
 * Serializable exception for an invalid package that carries only a message.
 */
using System;

namespace Fennetia.Container.Core.Exceptions
{
    [Serializable]
    public class InvalidPackageException : Exception
    {
        public InvalidPackageException(string message) : base(message)
        {
        }
    }
}
