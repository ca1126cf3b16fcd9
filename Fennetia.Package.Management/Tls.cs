/*
 * Forces the process-wide protocol to TLS 1.2 on older Windows or runtimes before the licensing
 * network calls.
 */
using System;
using Fennetia.Container.Core;
using System.Net;

namespace Fennetia.Package.Management
{
    public static class Tls
    {
        public static ValidationResult SetVersionToLatest()
        {
            // && binds tighter than ||: any Windows version below 10 qualifies, while Windows 10
            // qualifies only with a runtime below 4.6. All other cases succeed without change.
            // Failure carries code -25.
            if (OSVersion.IsLowerThanWindows10 || OSVersion.IsWindows10 && RuntimeVersion.IsLowerThan46)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    return ValidationResult.Success;
                }
                catch (Exception)
                {
                    return ValidationResult.Failure("Failed to set TLS version to 1.2", -25);
                }
            }
            else
            {
                return ValidationResult.Success;
            }
        }
    }
}
