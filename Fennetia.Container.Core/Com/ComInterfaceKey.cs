/*
 * Wraps the registry key of one COM interface, reading its GUID from the key name and its type
 * library link from the TypeLib child key. Delete removes the key and its counterpart in the other
 * registry view, under the deployment scope's hive.
 */
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using System;

namespace Fennetia.Container.Core.Com
{
    internal class ComInterfaceKey
    {
        private readonly ComKey _key;
        private const string TypeLibKeyName = "TypeLib";

        public ComInterfaceKey(ComKey key)
        {
            _key = key;
        }

        public Guid TypeLibId
        {
            get
            {
                // The empty value name reads the TypeLib key's default value. A missing child key
                // or value gives Guid.Empty, while a malformed string makes Guid.Parse throw.
                string typeLibIdValue = ChildValue(TypeLibKeyName, "");
                if (string.IsNullOrEmpty(typeLibIdValue))
                {
                    return Guid.Empty;
                }
                return Guid.Parse(typeLibIdValue);
            }
        }

        public string TypeLibVersion
        {
            get
            {
                // Null when the TypeLib child key or its Version value is missing.
                return ChildValue(TypeLibKeyName, "Version");
            }
        }

        public bool HasTypeLibKey
        {
            get
            {
                return ChildKey(TypeLibKeyName) != null;
            }
        }

        public Guid InterfaceId
        {
            get
            {
                // The key name must be a GUID string, or Guid.Parse throws a FormatException.
                return Guid.Parse(_key.Name);
            }
        }

        public bool IsWoW
        {
            get
            {
                return _key.IsWow;
            }
        }

        private string ChildValue(string childKeyName, string valueName)
        {
            var childKey = ChildKey(childKeyName);
            // A missing child key or a missing value yields null instead of an exception.
            return childKey?.Value(valueName)?.Value;
        }

        private ComKey ChildKey(string keyName)
        {
            return _key.Child(keyName);
        }

        public void Delete(Core.DeploymentScope scope, IVariableExpander e)
        {
            // Deletion is rooted at the scope's registry hive. The key is deleted as is, then its
            // transform into the other view (non-WoW for a WoW key, and the reverse) is deleted
            // under the same prefix.
            var hivePrefix = new PathTransformPrefix(Path.Create(scope.RegistryHive));
            _key.Delete(e, hivePrefix);

            var otherKey = IsWoW ? _key.Transform(new Visitors.NonWowVisitor()) : _key.Transform(new Visitors.WowVisitor());
            otherKey.Delete(e, hivePrefix);
        }
    }
}
