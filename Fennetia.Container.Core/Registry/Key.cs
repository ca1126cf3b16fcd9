using Microsoft.Win32;

namespace Fennetia.Container.Core.Registry
{
    /// <summary>
    /// A registry key by its full path, e.g. HKEY_CURRENT_USER\Software\X, in the 64-bit view.
    /// Each call opens and closes the key.
    /// </summary>
    public class Key
    {
        private readonly Path _path;

        private Key(Path path)
        {
            _path = path;
        }

        /// <summary>
        /// Paths joined with System.IO.Path.Combine carry the platform's separator after the hive;
        /// it is read as a registry separator.
        /// </summary>
        public static Key Create(string fullPath)
        {
            return new Key(Path.Create(fullPath.Replace(System.IO.Path.DirectorySeparatorChar, '\\')));
        }

        internal static Key Create(Path path)
        {
            return new Key(path);
        }

        public bool Exists()
        {
            using (var key = Open(false))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public Value Read(string valueName)
        {
            using (var key = Open(false))
            {
                var value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                return value == null ? null : Value.Create(key.GetValueKind(valueName), value, valueName);
            }
        }

        /// <summary>
        /// Creates the key and any missing parents, then writes the value.
        /// </summary>
        public void Write(Value value)
        {
            using (var baseKey = BaseKey())
            using (var key = baseKey.CreateSubKey(_path.SubKey))
            {
                value.WriteUnder(key);
            }
        }

        /// <summary>
        /// Deletes the key with all its subkeys; a missing key is not an error.
        /// </summary>
        public void Delete()
        {
            using (var baseKey = BaseKey())
            {
                baseKey.DeleteSubKeyTree(_path.SubKey, false);
            }
        }

        public void Delete(Value value)
        {
            using (var key = Open(true))
            {
                if (key != null)
                {
                    value.DeleteFrom(key);
                }
            }
        }

        public bool HasAnyValues()
        {
            using (var key = Open(false))
            {
                return key != null && key.ValueCount > 0;
            }
        }

        private RegistryKey BaseKey()
        {
            return RegistryKey.OpenBaseKey(_path.Hive, RegistryView.Registry64);
        }

        private RegistryKey Open(bool writable)
        {
            using (var baseKey = BaseKey())
            {
                return baseKey.OpenSubKey(_path.SubKey, writable);
            }
        }

        public override string ToString()
        {
            return _path.FullPath;
        }
    }
}
