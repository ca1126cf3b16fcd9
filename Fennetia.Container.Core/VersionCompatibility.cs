using System;

namespace Fennetia.Container.Core
{
    public static class VersionCompatibility
    {
        public static bool Validate(
            Version version1,
            Version version2,
            Func<Version, Version, bool> comparisonMethod
        )
        {
            return comparisonMethod(version1, version2);
        }

        public static readonly Func<Version, Version, bool> AreValidUpdateVersions = (oldVersion, newVersion) =>
        {
            // A two-part Version such as new Version(0, 0) has undefined build and revision and
            // does not equal this value.
            var emptyVersion = new Version(0, 0, 0, 0);
            var cutoffVersion = new Version(4, 5, 0, 0);

            if (oldVersion.Equals(emptyVersion) ||
                newVersion.Equals(emptyVersion))
            {
                return true;
            }

            // Only major and minor count. An update where either side is at or below 4.5 fails
            // unless both are equal: 4.4 to 4.5, 4.5 to 4.6 and 4.6 to 4.5 fail, while 4.6 to 4.7
            // and 4.3 to 4.3 pass.
            var validatableOldVersion = new Version(oldVersion.Major, oldVersion.Minor, 0, 0);
            var validatableNewVersion = new Version(newVersion.Major, newVersion.Minor, 0, 0);

            if (validatableOldVersion <= cutoffVersion && validatableNewVersion > validatableOldVersion)
            {
                return false;
            }

            if (validatableNewVersion <= cutoffVersion && validatableOldVersion > validatableNewVersion)
            {
                return false;
            }

            return true;
        };

        public static readonly Func<Version, Version, bool> AavMatchesContainer = (v1, v2) =>
        {
            var emptyVersion = new Version(0, 0, 0, 0);

            if (v1.Equals(emptyVersion) ||
                v2.Equals(emptyVersion))
            {
                return true;
            }
            return v1.Major == v2.Major && v1.Minor == v2.Minor;
        };
    }
}
