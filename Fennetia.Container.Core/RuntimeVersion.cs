/*
 * Tells whether the running CLR is older than 4.0.30319.42000, the version that .NET Framework 4.6
 * and later report.
 */
using System;

namespace Fennetia.Container.Core
{
    public static  class RuntimeVersion
    {
        public static bool IsLowerThan46 => CurrentVersion < Runtime46Version;

        private static Version Runtime46Version => Version.Parse("4.0.30319.42000");
        private static Version CurrentVersion => Environment.Version;
    }
}
