/*
 * Copies every visited key unchanged, with one exception. For a key directly under the 64-bit or
 * Wow6432Node CLSID root, an AppId value holding a GUID is replaced by the package-specific GUID
 * from Virtualise, written in braces as a string. Keys are gathered under the first key visited,
 * which is also added to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Virtualise an app id value (a clsid) under the clsid root.
    internal class AppIdValueVirtualisationVisitor : IComKeyTransformation
    {
        private const string AppIdValueName = "AppId";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ComComponent");
        private readonly string _packageId;
        private ComKey _key;
        private const string NonWowClsidPath = @"Software\Classes\Clsid";
        private const string WowClsidPath = @"Software\Classes\Wow6432Node\Clsid";

        public AppIdValueVirtualisationVisitor(string packageId)
        {
            _packageId = packageId;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            var v = values.ToList();
            var nonWowClsidRoot = new Registry.Path(path.Hive, NonWowClsidPath);
            var wowClsidRoot = new Registry.Path(path.Hive, WowClsidPath);
            // SingleOrDefault throws InvalidOperationException if two values are named AppId in
            // different cases.
            var appIdValue = v.SingleOrDefault(value => value.Name.Equals(AppIdValueName, StringComparison.OrdinalIgnoreCase));

            if ((path.IsImmediateChild(nonWowClsidRoot) || path.IsImmediateChild(wowClsidRoot)) && appIdValue != null)
            {
                // AppID value should be virtualised.
                Guid guid;
                // An AppId value that is not a GUID is left unchanged.
                if (Guid.TryParse(appIdValue.Value, out guid))
                {
                    // Written as "{" plus the GUID in lowercase hyphenated form plus "}", the
                    // braced form the original value used.
                    var value = $"{{{guid.Virtualise(_packageId)}}}";
                    // The new value always has the String kind and is named exactly "AppId",
                    // whatever kind and casing the old value had.
                    var newValue = new RegistryValue(AppIdValueName, Microsoft.Win32.RegistryValueKind.String, value);

                    Log.Debug($"Virtualising AppId value from '{guid}' to '{value}' in path '{path.FullPath}'.");

                    // All case variants of the name are removed before the one replacement is
                    // added.
                    v.RemoveAll(existing => existing.Name.Equals(AppIdValueName, StringComparison.OrdinalIgnoreCase));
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
