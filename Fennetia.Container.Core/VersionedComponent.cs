/*
 * Reads the file version of a component file, with factories for two executables in a base
 * directory; a missing file reports NotPresent and a null FileVersion reports NotVersioned.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Fennetia.Container.Core
{
    public class VersionedComponent : IVersionedComponent
    {
        private readonly string _path;

        public static VersionedComponent AppAcceleratorV(string baseDirectory)
        {
            return new VersionedComponent(Path.Combine(baseDirectory, "AppAcceleratorV.exe"));
        }

        public static VersionedComponent Deployment(string baseDirectory)
        {
            return new VersionedComponent(Path.Combine(baseDirectory, "Fennetia.Container.Deployment.exe"));
        }

        public VersionedComponent(string path)
        {
            _path = path;
        }

        public string Version
        {
            get
            {
                // The version is read from disk on every access, not cached.
                if (!File.Exists(_path))
                {
                    return NotPresent;
                }

                return FileVersionInfo.GetVersionInfo(_path).FileVersion ?? NotVersioned;
            }
        }

        public static string NotPresent => "not present";

        public static string NotVersioned => "not versioned";

        public bool HasVersion()
        {
            // A missing file gives NotPresent, which is not NotVersioned, so HasVersion is true
            // for it.
            return !Version.Equals(NotVersioned);
        }

        public bool Exists()
        {
            return File.Exists(_path);
        }


        public bool IsLicensingComponent()
        {
            // Compares only the file name, ordinally and case-sensitively, with the two hashing
            // library names.
            var file = Path.GetFileName(_path);
            return file.Equals("Fennetia.Licence.Hashing.32.dll") || file.Equals("Fennetia.Licence.Hashing.64.dll");
        }
    }
}
