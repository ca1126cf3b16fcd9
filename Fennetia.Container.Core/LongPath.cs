/*
 * Wraps a path string so it can be walked up to its parent and have its directory created through
 * the Microsoft.Experimental.IO long-path calls; implicit conversions let it stand in for a string
 * and back.
 */
using Microsoft.Experimental.IO;
using System.IO;

namespace Fennetia.Container.Core
{
    internal class LongPath
    {
        private readonly string _path;

        public LongPath(string path)
        {
            _path = path;
        }

        public LongPath GetDirectoryName()
        {
            // Trailing separators are trimmed before searching, so "C:\a\b\" gives index 4 and the
            // parent "C:\a"; a path with no separator yields the shared EmptyPath.
            int lastDirSeparatorIndex = _path
                .TrimEnd(Path.DirectorySeparatorChar)
                .LastIndexOf(Path.DirectorySeparatorChar);

            if (lastDirSeparatorIndex == -1)
            {
                return EmptyPath;
            }

            return new LongPath(_path.Substring(0, lastDirSeparatorIndex));
        }

        private static readonly LongPath EmptyPath = new LongPath(string.Empty);

        public void EnsureDirectoryExists()
        {
            if (!LongPathDirectory.Exists(_path))
            {
                LongPathDirectory.Create(_path, true);
            }
        }

        public static implicit operator LongPath(string path)
        {
            return new LongPath(path);
        }

        public static implicit operator string(LongPath longPath)
        {
            return longPath._path;
        }
    }
}
