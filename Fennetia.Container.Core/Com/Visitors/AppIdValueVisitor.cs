/*
 * Reads, without changing anything, the AppID GUID named in the AppId value of a class key
 * directly under either CLSID root. Each matching key whose value parses overwrites AppId, so
 * after a walk it holds the last one found. It stays Guid.Empty when no match parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.Com.Visitors
{
    internal class AppIdValueVisitor : IComKeyVisitor
    {
        private const string AppIdValueName = "AppId";
        private const string NonWowClsidPath = @"Software\Classes\Clsid";
        private const string WowClsidPath = @"Software\Classes\Wow6432Node\Clsid";

        public Guid AppId { get; private set; } = Guid.Empty;

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            var nonWowClsidRoot = new Registry.Path(path.Hive, NonWowClsidPath);
            var wowClsidRoot = new Registry.Path(path.Hive, WowClsidPath);
            // SingleOrDefault throws if two values are named AppId in different cases.
            var appIdValue = v.SingleOrDefault(value => value.Name.Equals(AppIdValueName, StringComparison.OrdinalIgnoreCase));

            // Deeper keys, such as a class's server subkeys, and keys without an AppId value are
            // skipped.
            if ((!path.IsImmediateChild(nonWowClsidRoot) && !path.IsImmediateChild(wowClsidRoot)) || appIdValue == null)
            {
                return;
            }

            Guid guid;
            // A value that is not a GUID leaves the earlier AppId in place.
            if (Guid.TryParse(appIdValue.Value, out guid))
            {
                AppId = guid;
            }
        }

        public void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
        }
    }
}
