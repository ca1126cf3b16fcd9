/*
 * Represents a registry key as a hive plus a backslash-separated subkey, built directly or parsed
 * from strings such as "HKLM\Software\X" by Create, and rendered with the long hive name. Paths
 * can be tested as children of other paths, cut down to an immediate child, re-rooted under a
 * prefix or stripped of a trailing suffix. They can also be mapped to and from a per-container
 * copy that lives under the current user's root key behind a %GUID% placeholder segment. The
 * segment count is computed once in the constructor and feeds both the child tests and equality,
 * which ignores subkey case.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fennetia.Container.Core.Utilities;
using JetBrains.Annotations;
using Microsoft.Win32;

#endregion

namespace Fennetia.Container.Core.Registry
{
    internal class Path
    {
        public const string FennetiaRootKey = "Software\\Fennetia\\AppAccelerator";

        private static readonly Dictionary<RegistryHive, string> HiveStringMap =
            new Dictionary<RegistryHive, string>()
                {
                    { RegistryHive.ClassesRoot, "HKEY_CLASSES_ROOT" },
                    { RegistryHive.CurrentUser, "HKEY_CURRENT_USER" },
                    { RegistryHive.CurrentConfig, "HKEY_CURRENT_CONFIG" },
                    { RegistryHive.LocalMachine, "HKEY_LOCAL_MACHINE" },
                    { RegistryHive.Users, "HKEY_USERS" },
                    { RegistryHive.DynData, "HKEY_DYNDATA" },
                };

        /// <summary>
        /// Short hive names used inside container paths. Users and DynData are absent, so
        /// ContainerPath throws KeyNotFoundException for those hives.
        /// </summary>
        private static readonly Dictionary<RegistryHive, string> HiveContainerStringMap =
            new Dictionary<RegistryHive, string>()
                {
                    { RegistryHive.ClassesRoot, "HKCR" },
                    { RegistryHive.CurrentUser, "HKCU" },
                    { RegistryHive.CurrentConfig, "HKCC" },
                    { RegistryHive.LocalMachine, "HKLM" },
                };

        private readonly int _depth;

        /// <summary>
        /// Leaves _depth at 0; it is reached only through the public constructor, which sets the
        /// real depth.
        /// </summary>
        private Path(RegistryHive hive)
        {
            Hive = hive;
            SubKey = "";
        }

        public Path(RegistryHive hive, string subKey)
            : this(hive)
        {
            // Leading and trailing separators are dropped, so "\A\B\" is stored as "A\B". A
            // doubled separator left inside would mean an empty segment, so it is rejected.
            subKey = subKey.TrimStart('\\');
            subKey = subKey.TrimEnd('\\');
            if (subKey.Contains("\\\\")) throw new InvalidRegistryPathException("Invalid subkey " + subKey);

            SubKey = subKey;
            _depth = Depth(subKey);
        }

        private static int Depth(string path)
        {
            // Counts non-empty segments: "" gives 0 and "A\B" gives 2.
            return path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public bool IsImmediateChild(Path other)
        {
            // A direct child must be exactly one segment deeper than other, on top of passing
            // IsChild.
            return IsChild(other) && _depth == other._depth + 1;
        }

        public bool IsChild(Path other)
        {
            return Hive == other.Hive && other.SubKey.IsParent(SubKey);
        }

        public string SubKey { get; }

        public Path ImmediateChildOf(Path other)
        {
            if (!IsChild(other))
                throw new ArgumentException(
                    $"Can't create a immediate child of {other} because {this} is not a child of it");

            // Finds the separator that ends the segment just below other. For this "A\B\C" and
            // other "A", the search starts at index 2, finds index 3 and yields "A\B".
            var nextSlash = SubKey.IndexOf("\\", other.SubKey.Length + 1, StringComparison.OrdinalIgnoreCase);

            // No further separator means this path is already one level below other, so there is
            // no deeper prefix to return.
            if (nextSlash == -1)
                throw new ArgumentException($"An immediate child of {this} could not be created from {other}");

            return new Path(Hive, SubKey.Substring(0, nextSlash));
        }

        public RegistryHive Hive { get; }

        [PublicAPI]
        public string Name
        {
            get
            {
                // A hive-only path has a FullPath such as "HKEY_CURRENT_USER\", so trimming
                // returns just the hive name.
                if (string.IsNullOrEmpty(SubKey)) return FullPath.TrimEnd('\\');

                // With no separator, LastIndexOf gives -1, so the name starts at 0 and is the
                // whole subkey.
                var nameStart = SubKey.LastIndexOf("\\", StringComparison.InvariantCultureIgnoreCase) + 1;
                return SubKey.Substring(nameStart);
            }
        }

        public string FullPath => HiveStringMap[Hive] + "\\" + SubKey;

        public Path NonVirtualPath()
        {
            // Strips the root key and placeholder, so "...\%GUID%\HKLM\Software\X" becomes
            // "HKLM\Software\X", which Create parses back to LocalMachine with the subkey
            // "Software\X".
            if (IsInVirtualHive) return Create(SubKey.Replace(FennetiaRootKey + "\\%GUID%\\", string.Empty,
                StringComparison.OrdinalIgnoreCase));

            return this;
        }

        [PublicAPI]
        public Path ContainerPath() =>
            new Path(RegistryHive.CurrentUser, FennetiaRootKey + "\\%GUID%\\" + HiveContainerStringMap[Hive] + "\\" + SubKey);

        [PublicAPI]
        public bool IsVirtualHive =>
            HiveContainerStringMap.Values.Select(value => FullPath.EndsWith("%GUID%\\" + value)).Any(found => found);

        /// <summary>
        /// The prefix ends in a separator, so this holds for a container hive root and for every
        /// key below it.
        /// </summary>
        [PublicAPI]
        public bool IsInVirtualHive => SubKey.StartsWith(FennetiaRootKey + "\\%GUID%\\", StringComparison.OrdinalIgnoreCase);

        [PublicAPI]
        public static Path HkcuVirtualHive => new Path(RegistryHive.CurrentUser, FennetiaRootKey + "\\%GUID%\\" + 
            HiveContainerStringMap[RegistryHive.CurrentUser]);

        [PublicAPI]
        public static Path HklmVirtualHive => new Path(RegistryHive.CurrentUser, FennetiaRootKey + "\\%GUID%\\" +
            HiveContainerStringMap[RegistryHive.LocalMachine]);

        /// <summary>
        /// key is not trimmed, so a leading separator in it produces a doubled one and the
        /// constructor throws.
        /// </summary>
        [PublicAPI]
        public Path Combine(string key) => new Path(Hive, SubKey + "\\" + key);

        /// <summary>
        /// A type library's own key, Software\Classes\TypeLib\{id}, in the native or the WoW view.
        /// </summary>
        public bool IsPrimaryTypeLibKey() => IsPrimaryClassesKey("TypeLib");

        /// <summary>
        /// An interface's own key, Software\Classes\Interface\{id}, in the native or the WoW view.
        /// </summary>
        public bool IsPrimaryInterfaceKey() => IsPrimaryClassesKey("Interface");

        /// <summary>
        /// For example, "Software\Classes\TypeLib\{id}" has depth 4, one more than the TypeLib key,
        /// so it qualifies. Deeper keys under {id} do not.
        /// </summary>
        private bool IsPrimaryClassesKey(string root) =>
            IsImmediateChild(new Path(Hive, "Software\\Classes\\" + root)) ||
            IsImmediateChild(new Path(Hive, "Software\\Classes\\Wow6432Node\\" + root));

        public static Path Create(string fullPath)
        {
            var firstNode = fullPath.IndexOf('\\');
            string hkeyString;
            string subKey;
            if (firstNode != -1)
            {
                // The hive part is upper-cased with the invariant culture, so "hklm\x" is
                // accepted.
                hkeyString = fullPath.Substring(0, firstNode).ToUpper(CultureInfo.InvariantCulture);
                subKey = fullPath.Substring(firstNode + 1);
            }
            else
            {
                hkeyString = fullPath.ToUpper(CultureInfo.InvariantCulture);
                subKey = string.Empty;
            }
            return new Path(RegistryHiveFromString(hkeyString), subKey);
        }

        private static RegistryHive RegistryHiveFromString(string hkeyString)
        {
            RegistryHive hive;
            switch (hkeyString)
            {
                // Short names are accepted only for these four hives. Users and DynData need their
                // full names.
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    hive = RegistryHive.LocalMachine;
                    break;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    hive = RegistryHive.CurrentConfig;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    hive = RegistryHive.CurrentUser;
                    break;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    hive = RegistryHive.ClassesRoot;
                    break;
                case "HKEY_USERS":
                    hive = RegistryHive.Users;
                    break;
                case "HKEY_DYNDATA":
                    hive = RegistryHive.DynData;
                    break;
                default:
                    throw new ArgumentException("Registry path contains no hive designator", nameof(hkeyString));
            }
            return hive;
        }

        public Path PathWithPrefix(Path prefix)
        {
            var subkey = SubKey;
            // An empty prefix subkey is skipped to avoid a leading separator. The result always
            // takes the prefix's hive: prefix HKCU\A and this HKLM\B give HKCU\A\B.
            if (prefix.SubKey != string.Empty) subkey = prefix.SubKey + "\\" + SubKey;

            return new Path(prefix.Hive, subkey);
        }

        public Path PathWithoutSuffix(string suffix)
        {
            // The suffix must be whole segments: "A\BC" has no suffix "C".
            if (SubKey != suffix && !SubKey.EndsWith("\\" + suffix.TrimStart('\\'))) return this;

            // Cuts the suffix length off and then drops the separator: "A\B\C" without "B\C"
            // becomes "A\" and then "A". A suffix equal to the whole subkey leaves a hive-only
            // path.
            return new Path(Hive, SubKey.Substring(0, SubKey.Length - suffix.Length).TrimEnd('\\'));
        }

        #region Equals

        public bool Equals(Path other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The subkey comparison is ordinal and ignores case, so HKLM\Software and
            // HKLM\SOFTWARE are equal.
            return _depth == other._depth && string.Equals(SubKey, other.SubKey, StringComparison.OrdinalIgnoreCase) && Hive == other.Hive;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so an instance of a derived type never equals a
            // Path.
            if (obj.GetType() != GetType()) return false;
            return Equals((Path) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = _depth;
                // The subkey is lower-cased before hashing so that keys differing only in case
                // hash alike. The unchecked block lets the multiply-by-397 mixing wrap on
                // overflow.
                hashCode = (hashCode * 397) ^ (SubKey != null ? SubKey.ToLower().GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (int) Hive;
                return hashCode;
            }
        }

        #endregion

        /// <summary>
        /// Exception messages in this class format paths through this method.
        /// </summary>
        public override string ToString() => FullPath;
    }
}
