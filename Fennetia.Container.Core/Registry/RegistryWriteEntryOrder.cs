using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.Registry
{
    public static class RegistryWriteEntryOrder
    {
        /// <summary>
        /// HKCU entries first, so an HKLM entry written to the same key comes last.
        /// </summary>
        public static IEnumerable<RegistryWriteEntry> UserFirst(this IEnumerable<RegistryWriteEntry> entries) => entries.OrderBy(e => !e.IsUserEntry);

        public static IEnumerable<RegistryWriteEntry> MachineFirst(this IEnumerable<RegistryWriteEntry> entries) => entries.OrderBy(e => !e.IsMachineEntry);
    }
}
