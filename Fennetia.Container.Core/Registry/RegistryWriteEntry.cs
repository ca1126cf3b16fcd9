/*
 * Describes one registry value write, kept as an unexpanded key path, value name, kind and string
 * value, and carries it out through the registry Key and Value types. Write and Delete first
 * expand container variables, then build a Path, pass it through an IPathTransform and act on the
 * resulting key. Run uses the key as written, while Deploy and Remove prefix it with the
 * deployment scope's registry hive.
 */
using Fennetia.Container.Core.ContainerVariables;
using log4net;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Registry
{
    public class RegistryWriteEntry : IDeployable, IRemovable, IRunnable
    {
        public readonly string Key;
        public readonly string StringValue;
        public readonly RegistryValueKind ValueType;
        public readonly string ValueName;
        private readonly ILog _log = LogManager.GetLogger("RegistryWriteEntry");

        internal RegistryWriteEntry(string stringValue, RegistryValueKind valueType, string valueName, string key)
        {
            StringValue = stringValue;
            ValueType = valueType;
            ValueName = valueName;
            Key = key;
        }

        /// <summary>
        /// Reads the hive from the unexpanded Key, so a hive that appears only after variable
        /// expansion is not detected here.
        /// </summary>
        public bool IsUserEntry => Path.Create(Key).Hive == RegistryHive.CurrentUser;

        public bool IsMachineEntry => Path.Create(Key).Hive == RegistryHive.LocalMachine;
        
        internal void Write(IPathTransform transform, IVariableExpander variableExpander)
        {
            // Expansion happens before Path.Create, so variables may supply any part of the key
            // path, including its hive.
            var path = Path.Create(variableExpander.Expand(Key));
            var key = Registry.Key.Create(
                transform.Transform(path));
            // A null StringValue stays null, and CreateFromStringValue turns it into the shared
            // default value, which Value.WriteUnder skips.
            var value = 
                Value.CreateFromStringValue(ValueType,
                    StringValue != null ? variableExpander.Expand(StringValue) : null,
                    ValueName != null ? variableExpander.Expand(ValueName): null);
            key.Write(value);
            _log.Debug($"{key} : {value}, written successfully.");
        }

        internal void Delete(IPathTransform transform, IVariableExpander variableExpander)
        {
            var path = Path.Create(variableExpander.Expand(Key));
            var key = Registry.Key.Create(transform.Transform(path));
          
            // Calls Delete on the key object; the entry's ValueName plays no part in removal.
            key.Delete();
            _log.Debug($"{key} : deleted successfully.");
        }

        public override string ToString()
        {
            return "Key: " + Key + ", Value :" + ValueName;
        }

        public void Run(IVariableExpander variableExpander)
        {
            Write(new PathTransformNoOp(), variableExpander);
        }

        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id,
                           string packageDirectory)
        {
            Delete(new PathTransformPrefix(Path.Create(deployScope.RegistryHive)), variableExpander);
        }

        public void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id,
                           string packageDirectory)
        {
            Write(new PathTransformPrefix(Path.Create(deployScope.RegistryHive)), variableExpander);
        }
    }
}
