/*
 * Reads a type library's registry key: under the highest version child it follows the "0" subkey
 * to the win32 and win64 subkeys, reporting whether each exists and the path held in its default
 * value. Delete removes the whole key under the deployment scope's hive.
 */
using System;
using System.Linq;
using Fennetia.Container.Core.Com.Visitors;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.Com {
    internal class ComTypeLibKey {
        private const string Win32KeyName = "win32";
        private const string Win64KeyName = "win64";
        private readonly ComKey _key;

        public ComTypeLibKey(ComKey key) {
            _key = key;
        }

        public bool Has32BitTypeLibKey => ChildKey(Win32KeyName) != null;
        public bool Has64BitTypeLibKey => ChildKey(Win64KeyName) != null;

        public string TypeLib32BitPath => ChildDefaultValue(Win32KeyName);

        public string TypeLib64BitPath => ChildDefaultValue(Win64KeyName);

        /// <summary>
        /// The key name must parse as a GUID, otherwise Guid.Parse throws FormatException.
        /// </summary>
        public Guid TypeLibId => Guid.Parse(_key.Name);

        public bool IsWoW => _key.IsWow;

        private string ChildDefaultValue(string bitnessKey) {
            return ChildKey(bitnessKey)?.Value("").Value;
        }

        private ComKey ChildKey(string bitnessKey) {
            var version = LatestVersionKey();
            if (string.IsNullOrEmpty(version)) {
                return null;
            }

            // With children 1.0 and 2.1 this looks up 2.1\0\win32 or 2.1\0\win64; a missing key at
            // any step yields null.
            return _key.Child(version)?.Child("0")?.Child(bitnessKey);
        }

        /// <summary>
        /// Picks the child with the highest version among names that parse as major.minor, in any
        /// culture. Other names are skipped. With none, null is returned, and the Has…TypeLibKey
        /// properties then report false.
        /// </summary>
        private string LatestVersionKey() {
            var parsedChildKeys = new System.Collections.Generic.Dictionary<Version, string>();
            foreach (var childKeyName in _key.ChildKeyNames) {
                if (Version.TryParse(childKeyName, out var key)) {
                    // Indexing instead of Add means names parsing to the same Version, such as 1.0
                    // and 01.0, overwrite each other rather than throw.
                    parsedChildKeys[key] = childKeyName;
                }
            }

            if (parsedChildKeys.Any()) {
                return parsedChildKeys[parsedChildKeys.Keys.Max()];
            }

            return null;
        }

        public void Delete(DeploymentScope scope, IVariableExpander e) {
            _key.Delete(e, new PathTransformPrefix(Path.Create(scope.RegistryHive)));
        }
    }
}
