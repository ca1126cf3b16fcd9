/*
 * Copies visited keys unchanged, except that keys directly under Software\Classes\AppId lose any
 * value whose name is in the disallowed list. Keys are gathered under the first key visited, which
 * is also added to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Remove user-specific values from an AppID key, while keeping the rest.
    internal class RemoveAppUserValuesVisitor : IComKeyTransformation
    {
        /// <summary>
        /// Names are compared ignoring case, so "appid" is removed as well as "AppID".
        /// </summary>
        private readonly List<string> _disallowedValues = new List<string>
        {
            "AccessPermission",
            "AppID",
            "AppIDFlags",
            "DllSurrogate",
            "DllSurrogateExecutable",
            "Endpoints",
            "LaunchPermission",
            "LoadUserSettings",
            "LocalService",
            "PreferredServerBitness",
            "ROTFlags",
            "RunAs",
            "ServiceParameters"
        };

        private ComKey _key;


        private const string AppIdPath = @"Software\Classes\AppId";

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            // Keys below the AppID key itself keep all their values.
            if (path.IsImmediateChild(new Registry.Path(path.Hive, AppIdPath)))
            {
                v.RemoveAll(value => _disallowedValues.Contains(value.Name, StringComparer.OrdinalIgnoreCase));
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
