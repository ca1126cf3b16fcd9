/*
 * Replaces the CLSID in each visited key's path with the package-specific GUID from Virtualise,
 * keeping the hive and the values. The CLSID is the name of the key directly under the Wow6432Node
 * CLSID root when the path lies beneath it, and otherwise the name of the key under the 64-bit
 * root. Keys are gathered under the first key visited, which is also added to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Virtualise clsid keys.
    internal class ClsidVirtualisationVisitor : IComKeyTransformation
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ComComponent");
        private readonly string _packageId;
        private ComKey _key;
        private const string NonWowClsidPath = @"Software\Classes\Clsid";
        private const string WowClsidPath = @"Software\Classes\Wow6432Node\Clsid";

        public ClsidVirtualisationVisitor(string packageId)
        {
            _packageId = packageId;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            values = values.ToList();
            var nonWowClsidRoot = new Registry.Path(path.Hive, NonWowClsidPath);
            var wowClsidRoot = new Registry.Path(path.Hive, WowClsidPath);
            // Any path that is not under the Wow6432Node root is treated as lying under the 64-bit
            // root, without checking that it does.
            var root = path.IsChild(wowClsidRoot) ? wowClsidRoot : nonWowClsidRoot;
            // For example, for "...\Clsid\{X}\LocalServer32" the class key is "...\Clsid\{X}".
            var clsidKey = path.IsImmediateChild(root) ? path : path.ImmediateChildOf(root);

            // Throws FormatException if the class key's name is not a GUID.
            var clsid = Guid.Parse(clsidKey.Name);
            var replacement = clsid.Virtualise(_packageId);

            Log.Debug($"Virtualising clsid from '{clsid}' to '{replacement}' for path '{path.FullPath}");

            // Every occurrence is replaced, ignoring case, including any that appear in the names
            // of deeper subkeys.
            var key = new ComKey(new Registry.Path(path.Hive, path.SubKey.Replace(clsid.ToString(), replacement.ToString(), StringComparison.OrdinalIgnoreCase)), values);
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
