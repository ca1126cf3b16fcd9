/*
 * Argument guards that throw at the first bad argument; DebuggerStepThrough keeps the debugger
 * from stepping into them, and ContractAnnotation tells JetBrains analysis that a null argument
 * ends the call.
 */
using System;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Utilities
{
    public static class Ensure
    {
        [System.Diagnostics.DebuggerStepThrough]
        [ContractAnnotation("halt <= argument:null")]
        public static void ArgumentNotNull(object argument, [InvokerParameterName] string argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        [ContractAnnotation("halt <= argument:null")]
        public static void ArgumentNotNullOrWhitespace(string argument, [InvokerParameterName] string argumentName)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException(argumentName + " was null or whitespace");
            }
        }
    }
}
