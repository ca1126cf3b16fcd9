/*
 * Wraps PackageHashApi.Calculate, which writes the hash of the package at a path into a buffer the
 * caller sizes, using a named algorithm version that defaults to "v0". Its status codes become
 * either the hash string or a PackageHashException.
 */
using System.Text;

namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// Calculates the hash of a package using the given version of the hashing algorithm.
    /// </summary>
    public class PackageHash
    {
        private readonly string _path;
        private readonly string _version;

        public PackageHash(string path, string version = "v0")
        {
            _path = path;
            _version = version;
        }

        public string Hash()
        {
            // Starts with a 30-character buffer. Status -2 triggers one retry with a buffer of the
            // size value left by the first call; the retry's status is not checked.
            var size = 30U;
            var sb = new StringBuilder((int) size);
            var calculateStatus = PackageHashApi.Calculate(_path, sb, ref size, _version);
            switch (calculateStatus)
            {
                case 0:
                    return sb.ToString();
                case -2:
                    sb = new StringBuilder((int) size);
                    PackageHashApi.Calculate(_path, sb, ref size, _version);
                    return sb.ToString();
                case -3:
                    throw new PackageHashException("An incompatible version of the hashing algorithm was used ('" + _version + "'). Valid versions are: " + string.Join(",", PackageHashApi.AvailablePackageHashVersions()));
                default:
                    throw new PackageHashException("An error occurred when trying to generate the Package Hash");
            }
        }
    }
}
