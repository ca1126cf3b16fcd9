/*
 * Rebuilds a visited COM key tree while dropping DllSurrogate values from keys directly under
 * Software\Classes\AppId; the AppId root is rebuilt in each key's own hive, so this applies in any
 * hive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.Com.Visitors
{
    internal class RemoveAppMachineValuesVisitor : IComKeyTransformation, IComKeyVisitor
    {
        private ComKey _key;
        private const string AppIdPath = @"Software\Classes\AppId";

        public void PreVisit(Path path, IEnumerable<RegistryValue> values)
        {
            var rootAppIdPath = new Path(path.Hive, AppIdPath);
            var v = values.ToList();
            if (path.IsImmediateChild(rootAppIdPath))
            {
                v.RemoveAll(v1 => v1.Name.Equals("DllSurrogate", StringComparison.OrdinalIgnoreCase));
            }
            var k = new ComKey(path, v);
            // The first visited key becomes the root that Key returns, and each visited key, the
            // first included, is passed to the root's Add.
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
