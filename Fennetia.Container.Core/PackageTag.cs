/*
 * Named keys for grouping claimed package files and folders. The class overrides no equality, so
 * each static instance is a distinct dictionary key by reference.
 */
namespace Fennetia.Container.Core
{
    public class PackageTag
    {
        public static readonly PackageTag Tokens = new PackageTag();
        public static readonly PackageTag Content = new PackageTag();
        public static readonly PackageTag DeployConfig = new PackageTag();
        public static readonly PackageTag RunConfig = new PackageTag();
        public static readonly PackageTag ProgData = new PackageTag();
    }
}
