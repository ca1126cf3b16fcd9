/*
 * Defines two serializable registry exceptions: one for values that cannot be parsed, built from a
 * format with optional arguments, and one for malformed registry paths.
 */
using System;

namespace Fennetia.Container.Core.Registry
{
    [Serializable]
    public class ValueParsingException : Exception
    {
        public ValueParsingException(string format, params object[] args) : base(Format(format, args))
        {
        }

        public ValueParsingException(Exception innerException, string format, params object[] args) : base(Format(format, args), innerException)
        {
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is used as it is, so braces in a plain message cannot
            // make string.Format throw.
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }

    [Serializable]
    public class InvalidRegistryPathException : Exception
    {
        public InvalidRegistryPathException(string message) : base(message)
        {
        }
    }
}
