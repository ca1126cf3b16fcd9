using System;
using System.IO;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core
{
    internal static class PathExtensions
    {
        /// <summary>
        /// "C:\pkg\a\b\" relative to "C:\pkg" gives "a\b". A path not under the base comes back
        /// with only its trailing separators trimmed, as does "C:\pkg2\a". The prefix test is
        /// case-sensitive.
        /// </summary>
        public static string RelativeTo(this string fullPath, string basePath)
        {
            fullPath = fullPath.TrimEnd('/', '\\');
            basePath = basePath.TrimEnd('/', '\\');

            return fullPath.StartsWith(basePath) && (fullPath.Length == basePath.Length || fullPath[basePath.Length] == '/' || fullPath[basePath.Length] == '\\')
                ? fullPath.Replace(basePath, string.Empty).Trim('/', '\\')
                : fullPath;
        }

        public static string GetDirectoryForLongPathFile(this string fullPath)
        {
            // Trailing separators are ignored, so "C:\a\b\" gives "C:\a". A path with no separator
            // gives an empty string.
            var lastSeparatorLocation = fullPath.TrimEnd(Path.DirectorySeparatorChar).LastIndexOf(Path.DirectorySeparatorChar);
            if (lastSeparatorLocation == -1)
            {
                return string.Empty;
            }
            return new LongPath(fullPath.Substring(0, lastSeparatorLocation));
        }
    }
}
