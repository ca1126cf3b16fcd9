/*
 * Collapses a visited COM key tree into its non-Wow form: PreVisit rewrites each key's path and
 * gathers the keys under the first one visited, which Key returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Com.Visitors
{
    internal class NonWowVisitor : IComKeyTransformation, IComKeyVisitor
    {
        private const string Classes = "Classes";
        private const string ComWow = @"Classes\Wow6432Node";
        private ComKey _key;

        public ComKey Key()
        {
            return _key;
        }

        public void PreVisit(Path path, IEnumerable<RegistryValue> values)
        {
            values = values.ToList();
            if (!Environment.Is64BitOperatingSystem)
            {
                // this will always be non-wow
                Add(new ComKey(path, values));
                return;
            }
            // On a 64-bit OS, each occurrence of Classes\Wow6432Node, in any case, becomes
            // Classes, so Software\Classes\Wow6432Node\CLSID\{guid} maps to
            // Software\Classes\CLSID\{guid} in the same hive.
            if (path.SubKey.IndexOf(ComWow, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                path = new Path(path.Hive, path.SubKey.Replace(ComWow, Classes, StringComparison.OrdinalIgnoreCase));
            }
            Add(new ComKey(path, values));
        }

        public void PostVisit(Path path, IEnumerable<RegistryValue> values) { }

        private void Add(ComKey k)
        {
            // The first key becomes the root and later keys are added to it, so the visit order
            // decides the root.
            if (_key == null)
            {
                _key = k;
                return;
            }
            _key.Add(k);
        }
    }
}
