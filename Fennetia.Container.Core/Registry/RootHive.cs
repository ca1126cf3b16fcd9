using System;
using System.Linq;

namespace Fennetia.Container.Core.Registry
{
    /// <summary>
    /// The hive a package's registry settings are written under. It is stored by name, e.g. "User",
    /// in the package's root key. Only these three instances exist.
    /// </summary>
    public sealed class RootHive
    {
        public static readonly RootHive Invalid = new RootHive("Invalid", string.Empty);
        public static readonly RootHive User = new RootHive("User", "HKEY_CURRENT_USER");
        public static readonly RootHive Machine = new RootHive("Machine", "HKEY_LOCAL_MACHINE");

        private readonly string _name;
        private readonly string _hive;

        private RootHive(string name, string hive)
        {
            _name = name;
            _hive = hive;
        }

        /// <summary>
        /// The hive as it starts a registry path, e.g. "HKEY_CURRENT_USER"; empty for Invalid.
        /// </summary>
        public string AsString() => _hive;

        /// <summary>
        /// A user deploy may only use the user hive; a machine deploy may use either.
        /// </summary>
        public bool IsPermissible(bool isMachineDeploy) => this == User || (isMachineDeploy && this == Machine);

        internal static RootHive Parse(string name) =>
            new[] { User, Machine }.FirstOrDefault(h => string.Equals(h._name, name, StringComparison.OrdinalIgnoreCase)) ?? Invalid;

        public override string ToString() => _name;
    }
}
