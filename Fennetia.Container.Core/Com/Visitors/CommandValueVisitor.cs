/*
 * Finds, during a walk, the value that holds the server command in a class's LocalServer32 key,
 * without changing any key. A value flagged IsServerExecutableValue takes priority; otherwise the
 * default value is used. CommandValue keeps the result from the last matching key, which may be
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.Com.Visitors
{
    internal class CommandValueVisitor : IComKeyVisitor
    {
        public RegistryValue CommandValue { get; private set; }
        private const string NonWowRoot = @"Software\Classes\Clsid";
        private const string WowRoot = @"Software\Classes\Wow6432Node\Clsid";

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            var nonWowRoot = new Registry.Path(path.Hive, NonWowRoot);
            var wowRoot = new Registry.Path(path.Hive, WowRoot);

            var root = path.IsChild(wowRoot) ? wowRoot : nonWowRoot;
            // The class key is the key directly under the CLSID root; paths outside the
            // Wow6432Node root are treated as lying under the 64-bit root.
            var clsidKey = path.IsImmediateChild(root) ? path : path.ImmediateChildOf(root);

            // Only a LocalServer32 key directly under the class key counts, and its name is
            // compared ignoring case.
            if (path.IsImmediateChild(clsidKey) && path.Name.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase))
            {
                // Single throws if more than one value is flagged, and SingleOrDefault throws if
                // there is more than one default value. If neither kind of value exists,
                // CommandValue is reset to null.
                CommandValue = v.Any(value => value.IsServerExecutableValue) ? v.Single(value => value.IsServerExecutableValue) : v.SingleOrDefault(value => value.IsDefaultValue);
            }
        }

        public void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
        }
    }
}
