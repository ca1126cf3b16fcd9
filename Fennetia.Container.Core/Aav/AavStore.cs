using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fennetia.Container.Core.Aav
{
    /// <summary>
    /// The AAV binaries in a folder: AppAcceleratorV.exe and the launchers, the 64-bit one only on
    /// a 64-bit system.
    /// </summary>
    public class AavStore
    {
        private readonly string _rootPath;
        private readonly bool _is64Bit;

        /// <summary>
        /// The folder of the running program, where a package keeps its AAV launchers.
        /// </summary>
        public static string DefaultRootPath => PackageDirectory.DefaultLocation;

        public AavStore(string rootPath, bool is64Bit)
        {
            _rootPath = rootPath;
            _is64Bit = is64Bit;
        }

        public AavVersionedComponents Components()
        {
            var components = new List<VersionedComponent>
            {
                VersionedComponent.AppAcceleratorV(_rootPath),
                new VersionedComponent(Path.Combine(_rootPath, "AavLauncher32.exe"))
            };
            if (_is64Bit)
            {
                components.Add(new VersionedComponent(Path.Combine(_rootPath, "AavLauncher64.exe")));
            }

            return new AavVersionedComponents(components);
        }
    }

    public class AavVersionedComponents
    {
        private readonly IEnumerable<VersionedComponent> _components;

        public AavVersionedComponents(IEnumerable<VersionedComponent> components)
        {
            _components = components;
        }

        private IEnumerable<VersionedComponent> Present => _components.Where(c => c.Exists());

        /// <summary>
        /// The version of the first binary found, or VersionedComponent.NotPresent when there is
        /// none.
        /// </summary>
        public string Version()
        {
            return Present.Select(c => c.Version).FirstOrDefault() ?? VersionedComponent.NotPresent;
        }

        public bool HasBinaries()
        {
            return Present.Any();
        }

        public bool HasConsistentVersion()
        {
            return Present.Select(c => c.Version).Distinct().Count() <= 1;
        }
    }
}
