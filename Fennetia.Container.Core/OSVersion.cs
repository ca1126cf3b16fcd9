/*
 * Classifies the Windows version from the major and minor numbers of Environment.OSVersion, which
 * are read afresh on every access.
 */
using System;

namespace Fennetia.Container.Core
{
    public static class OSVersion
    {
        public static bool IsLowerThanWindows10 => CurrentVersion.Major < 10;

        public static bool IsWindows10 => CurrentVersion.Major == 10;

        internal static bool IsWindowsXp
        {
            get
            {
                var v = CurrentVersion;
                if (v.Major != 5)
                {
                    return false;
                }

                // 5.1 is Windows XP and 5.2 is XP x64 or Server 2003; both count here.
                return v.Minor == 1 || v.Minor == 2;
            }
        }

        private static Version CurrentVersion =>
            new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
    }
}
