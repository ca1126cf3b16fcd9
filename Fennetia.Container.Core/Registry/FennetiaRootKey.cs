/*
 * Reads and writes named deployment settings on a package's registry key through Key. Each getter
 * reads through Setting, which yields null when the key or the value is missing. The typed
 * accessors interpret that text as a root hive by name, a boolean flag, a presence check or a
 * plain string. Writes store string settings as their text and other kinds as given.
 */
using Microsoft.Win32;

namespace Fennetia.Container.Core.Registry
{
    /// <summary>
    /// A package's own key, &lt;hive&gt;\Software\Fennetia\AppAccelerator\&lt;id&gt;, which holds its
    /// deployment settings.
    /// </summary>
    public class FennetiaRootKey
    {
        private readonly Key _key;
        private readonly string _fullPath;

        public FennetiaRootKey(string fullPath)
        {
            _fullPath = fullPath;
            // Key.Create turns platform separators into backslashes; the key itself is only
            // created in the registry when a setting is written.
            _key = Key.Create(fullPath);
        }

        /// <summary>
        /// String settings are stored as the value's text, e.g. a root hive as "User".
        /// </summary>
        public void WriteDeploymentSetting(RegistryValueKind kind, object value, string name)
        {
            _key.Write(Value.Create(kind, kind == RegistryValueKind.String ? value.ToString() : value, name));
        }

        public void DeleteDeploymentSetting(string name)
        {
            _key.Delete(Value.Create(RegistryValueKind.String, null, name));
        }

        public void Delete()
        {
            _key.Delete();
        }

        public RootHive GetRootHive()
        {
            // Parse matches only "User" or "Machine", ignoring case, so a missing or unknown value
            // becomes RootHive.Invalid.
            return RootHive.Parse(Setting("RootHive"));
        }

        public ValidationResult HasValidRootHive(bool isMachineDeploy)
        {
            var rootHive = GetRootHive();
            if (rootHive == RootHive.Invalid)
            {
                return ValidationResult.Failure($"The root hive stored in {_fullPath} is not valid. Supported root hives are 'machine' or 'user'.");
            }

            // The user hive always passes, and the machine hive passes only on a machine deploy,
            // which is why the failure text speaks of a user deploy.
            return rootHive.IsPermissible(isMachineDeploy)
                ? ValidationResult.Success
                : ValidationResult.Failure($"The root hive '{rootHive}' stored in {_fullPath} is not valid for a user deploy.");
        }

        public bool GetWriteRegistryOnDeploy()
        {
            // Missing or non-boolean text reads as false, while "true" in any letter case reads as
            // true.
            return bool.TryParse(Setting("WriteRegistryOnDeploy"), out var writeRegistryOnDeploy) && writeRegistryOnDeploy;
        }

        public bool IsSharedDeployment()
        {
            // Only presence counts: any stored value, even "false" or an empty string, marks the
            // deployment as shared.
            return Setting("SharedDeployment") != null;
        }

        public bool HasDeployDir()
        {
            // An empty stored string counts the same as no deploy directory.
            return !string.IsNullOrEmpty(DeployDir());
        }

        public string DeployDir()
        {
            return Setting("DeployedDir");
        }

        public string UsageLocation()
        {
            return Setting("UsageLocation");
        }

        public string ProgramId()
        {
            return Setting("ProgramId");
        }

        public string EulaChecksum()
        {
            return Setting("EulaChecksum");
        }

        public void EulaChecksum(string checksum)
        {
            // Written under the same name the getter reads, as a string value.
            WriteDeploymentSetting(RegistryValueKind.String, checksum, "EulaChecksum");
        }

        private string Setting(string name)
        {
            // The null-conditional chain returns null for a missing key, a missing value or a null
            // object instead of throwing.
            return _key.Read(name)?.Object?.ToString();
        }

        public override string ToString()
        {
            return _fullPath;
        }
    }
}
