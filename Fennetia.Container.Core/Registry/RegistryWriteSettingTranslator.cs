/*
 * Turns the registry operations of a deserialized object into RegistryWriteEntry values, returning
 * an empty sequence when the object or its operation list is null.
 */
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Registry.SerializationObjects;

namespace Fennetia.Container.Core.Registry
{
    internal static class RegistryWriteSettingTranslator
    {
        public static IEnumerable<RegistryWriteEntry> Read(RegistryOperationsObject registryOperationsObject)
        {
            if (registryOperationsObject?.RegistryOperations == null)
            {
                return Enumerable.Empty<RegistryWriteEntry>();
            }

            // Keeps operations whose runtime type is RegistryWriteSetting or one of its base
            // types; filtering and mapping run lazily when the result is enumerated.
            return registryOperationsObject.RegistryOperations
                .Where(setting => setting.GetType().IsAssignableFrom(typeof(RegistryWriteSetting)))
                .Select(setting => new RegistryWriteEntry(setting.RegistryValue.Value, setting.RegistryValue.ValueKind, setting.ValueName, setting.KeyName));
        }
    }
}
