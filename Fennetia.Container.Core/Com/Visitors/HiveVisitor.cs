using System.Collections.Generic;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Collect keys from one source hive into one destination hive.  Registry paths
    // are relative so we need to build them from a hive.
    internal class HiveVisitor : IComKeyTransformation
    {
        /// <summary>
        /// Only the hive is replaced. The relative subkey and the values are passed through
        /// unchanged, e.g. HKCU with Software\Classes\Clsid\{G} becomes the target hive with the
        /// same subkey.
        /// </summary>
        private readonly Microsoft.Win32.RegistryHive _hive;
        private ComKey _key;

        public HiveVisitor(Microsoft.Win32.RegistryHive hive)
        {
            _hive = hive;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var key = new ComKey(new Registry.Path(_hive, path.SubKey), values);
            if (_key == null)
            {
                _key = key;
            }

            _key.Add(key);
        }

        public void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
        }

        public ComKey Key()
        {
            return _key;
        }
    }
}
