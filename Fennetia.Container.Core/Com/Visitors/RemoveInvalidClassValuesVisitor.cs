/*
 * Rebuilds a visited COM class key tree while removing values named LocalServer32 from a class's
 * LocalServer32 subkey; other keys and values pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.Com.Visitors
{
    internal class RemoveInvalidClassValuesVisitor : IComKeyTransformation, IComKeyVisitor
    {
        private readonly List<string> _excludedValues = new List<string>{"LocalServer32"};
        private ComKey _key;
        private const string NonWowRoot = @"Software\Classes\Clsid";
        private const string WowRoot = @"Software\Classes\Wow6432Node\Clsid";

        public void PreVisit(Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            var nonWowRootPath = new Path(path.Hive, NonWowRoot);
            var wowRootPath = new Path(path.Hive, WowRoot);
            // The root is the Wow CLSID root of the key's hive when the key lies under it,
            // otherwise the native one; the class key is the key itself when directly under the
            // root, else its ancestor there.
            var root = path.IsChild(wowRootPath) ? wowRootPath : nonWowRootPath;
            var clsid = path.IsImmediateChild(root) ? path : path.ImmediateChildOf(root);
            // Only a LocalServer32 key directly below the class key is filtered, so under
            // CLSID\{guid}\LocalServer32 a value named LocalServer32 is dropped while the default
            // value stays.
            if (path.IsImmediateChild(clsid) && path.Name.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase))
            {
                v = v.Where(v1 => !v1.IsExcluded(_excludedValues)).ToList();
            }
            var k = new ComKey(path, v);
            if (_key == null)
            {
                _key = k;
            }
            _key.Add(k);
        }

        public void PostVisit(Path path, IEnumerable<RegistryValue> values) { }

        public ComKey Key()
        {
            return _key;
        }
    }
}
