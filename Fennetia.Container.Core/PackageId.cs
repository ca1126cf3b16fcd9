/*
 * Wraps a package id string that is checked with Ensure.ArgumentNotNullOrWhitespace and converts
 * back to a string wherever one is expected.
 */
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core
{
    public class PackageId
    {
        private readonly string _packageId;

        public PackageId(string packageId)
        {
            _packageId = packageId;
            Ensure.ArgumentNotNullOrWhitespace(packageId, "packageId");
        }

        /// <summary>
        /// Converting a null PackageId throws NullReferenceException.
        /// </summary>
        public static implicit operator string(PackageId pid)
        {
            return pid._packageId;
        }

        public override string ToString()
        {
            return _packageId;
        }
    }
}
