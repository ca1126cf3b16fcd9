/*
 * Rewrites the LocalServer32 key directly under each class key so that its default value becomes
 * the package's command line, and copies every other key unchanged. The command to replace is the
 * value flagged IsServerExecutableValue if there is one, otherwise the default value. If neither
 * exists, the key is kept as it is. Keys are gathered under the first key visited, which is also
 * added to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Build the default value for a server key (e.g. "local server 32") using our command line tool.
    internal class ServerValueVisitor : IComKeyTransformation
    {
        private readonly CommandLine _commandLine;
        private ComKey _key;
        private const string NonWowRoot = @"Software\Classes\Clsid";
        private const string WowRoot = @"Software\Classes\Wow6432Node\Clsid";

        public ServerValueVisitor(CommandLine commandLine)
        {
            _commandLine = commandLine;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            var nonWowRoot = new Registry.Path(path.Hive, NonWowRoot);
            var wowRoot = new Registry.Path(path.Hive, WowRoot);

            var root = path.IsChild(wowRoot) ? wowRoot : nonWowRoot;
            // The class key is found as in the other CLSID visitors; paths outside the Wow6432Node
            // root are treated as lying under the 64-bit root.
            var clsidKey = path.IsImmediateChild(root) ? path : path.ImmediateChildOf(root);

            if (path.IsImmediateChild(clsidKey) && path.Name.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase))
            {
                // The LocalServer32 key should have a default value with our command line
                // program pointing to this package and the original executable.
                var commandValue = v.Any(value => value.IsServerExecutableValue) ? v.Single(value => value.IsServerExecutableValue) : v.SingleOrDefault(value => value.IsDefaultValue);
                // A LocalServer32 key with no command value gets no new default value.
                if (commandValue != null)
                {
                    // An empty name makes this the key's default value.
                    var newValue = new RegistryValue(string.Empty, RegistryValueKind.String, _commandLine.Command);
                    // Both the replaced value and every unnamed value are removed, so the key ends
                    // with exactly one default value. The name check uses ==, so it is
                    // case-sensitive.
                    v.RemoveAll(value => value.Name == commandValue.Name || string.IsNullOrEmpty(value.Name));
                    v.Add(newValue);
                }
            }

            var key = new ComKey(path, v);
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
