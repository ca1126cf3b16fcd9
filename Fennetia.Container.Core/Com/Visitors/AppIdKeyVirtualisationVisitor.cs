/*
 * Rewrites keys under an AppID root so that the AppID GUID in their path is replaced by a
 * package-specific GUID from Virtualise, keeping the values. The GUID comes from the name of the
 * key directly under Software\Classes\AppId in the same hive. The first key visited becomes the
 * root ComKey, and every key, including that first one, is added to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Virtualise an app id key (e.g. Software\Classes\AppID\{GUID}).
    internal class AppIdKeyVirtualisationVisitor : IComKeyTransformation
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ComComponent");
        private readonly string _packageId;
        private ComKey _key;
        private const string AppIdPath = @"Software\Classes\AppId";

        public AppIdKeyVirtualisationVisitor(string packageId)
        {
            _packageId = packageId;
        }

        public ComKey Key()
        {
            return _key;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            // The values are read into a list once, so the ComKey does not enumerate the caller's
            // sequence again.
            values = values.ToList();
            var appIdRoot = new Registry.Path(path.Hive, AppIdPath);
            // The AppID key itself is used as is; for a deeper key, its ancestor directly under
            // the root is used instead.
            var appIdKey = path.IsImmediateChild(appIdRoot) ? path : path.ImmediateChildOf(appIdRoot);

            // Guid.Parse accepts braced names such as "{…}" but throws FormatException for a name
            // that is not a GUID.
            var guid = Guid.Parse(appIdKey.Name);
            var replacement = guid.Virtualise(_packageId);

            Log.Debug($"Virtualising app id from '{guid}' to '{replacement}' in path '{path.FullPath}'");

            // guid.ToString() has no braces, so braces in the path stay around the new GUID. The
            // comparison ignores case because the path may hold uppercase hex where ToString gives
            // lowercase.
            var key = new ComKey(new Registry.Path(path.Hive, path.SubKey.Replace(guid.ToString(), replacement.ToString(), StringComparison.OrdinalIgnoreCase)), values);
            if (_key == null)
            {
                _key = key;
            }

            _key.Add(key);
        }

        public void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
        }
    }
}
