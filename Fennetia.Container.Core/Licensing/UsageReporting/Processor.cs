/*
 * Counts physical processor cores through the Win32 GetLogicalProcessorInformation call. The
 * private structs mirror the native SYSTEM_LOGICAL_PROCESSOR_INFORMATION layout, so the returned
 * buffer can be marshalled entry by entry. Count then keeps only the entries whose relationship is
 * a processor core. When the native call cannot be sized or fails, an empty array is used and
 * Count returns 0.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public static class Processor
    {
		[DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformation(
					IntPtr Buffer, ref uint ReturnLength);

        public static int Count()
        {
            var processorInfo = LogicalProcessorInfo();
            // There is one such entry per physical core, so logical processors that share a core
            // are counted once.
            var count = processorInfo.Count(p => p.Relationship == LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore);
            return count;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private enum LOGICAL_PROCESSOR_RELATIONSHIP
        {
            /// <summary>
            /// Values start at 0 in the native order, so these members must stay in this order for
            /// the marshalled Relationship field to match.
            /// </summary>
            RelationProcessorCore,
            RelationNumaNode,
            RelationCache,
            RelationProcessorPackage,
            RelationGroup,
            RelationAll = 0xffff
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private struct PROCESSORCORE
        {
            public byte Flags;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private struct NUMANODE
        {
            public uint NodeNumber;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private enum PROCESSOR_CACHE_TYPE
        {
            CacheUnified,
            CacheInstruction,
            CacheData,
            CacheTrace
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private struct CACHE_DESCRIPTOR
        {
            public byte Level;
            public byte Associativity;
            public ushort LineSize;
            public uint Size;
            public PROCESSOR_CACHE_TYPE Type;
        }

        /// <summary>
        /// Every variant starts at offset 0, and the second reserved word at offset 8 makes the
        /// union 16 bytes long, so entries line up with the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION
        {
            [FieldOffset(0)]
            public PROCESSORCORE ProcessorCore;
            [FieldOffset(0)]
            public NUMANODE NumaNode;
            [FieldOffset(0)]
            public CACHE_DESCRIPTOR Cache;
            [FieldOffset(0)]
            private UInt64 Reserved1;
            [FieldOffset(8)]

            private UInt64 Reserved2;
        }

        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION
        {
            /// <summary>
            /// Pointer-sized, so the entry size differs between 32-bit and 64-bit processes. The
            /// loop takes the size from Marshal.SizeOf.
            /// </summary>
            public UIntPtr ProcessorMask;
            public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
            public SYSTEM_LOGICAL_PROCESSOR_INFORMATION_UNION ProcessorInformation;
        }

        private const int ERROR_INSUFFICIENT_BUFFER = 122; 

        private static SYSTEM_LOGICAL_PROCESSOR_INFORMATION[] LogicalProcessorInfo()
        {
            uint ReturnLength = 0;
            // The first call passes no buffer; it is expected to fail with
            // ERROR_INSUFFICIENT_BUFFER and write the needed byte count into ReturnLength.
            GetLogicalProcessorInformation(IntPtr.Zero, ref ReturnLength);
            // SetLastError = true on the import is what makes GetLastWin32Error report this call's
            // error.
            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                return new SYSTEM_LOGICAL_PROCESSOR_INFORMATION[0];
            }
            // The finally block frees this unmanaged memory whatever happens below.
            IntPtr Ptr = Marshal.AllocHGlobal((Int32)ReturnLength);
            try
            {
	            if (!GetLogicalProcessorInformation(Ptr, ref ReturnLength)) return new SYSTEM_LOGICAL_PROCESSOR_INFORMATION[0];
                int size = Marshal.SizeOf(typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATION));
                // Integer division of bytes by entry size. For example, 96 bytes with 32-byte
                // entries gives 3 entries.
                int len = (int)ReturnLength / size;
                var buffer = new SYSTEM_LOGICAL_PROCESSOR_INFORMATION[len];
                IntPtr Item = Ptr;
                for (int i = 0; i < len; i++)
                {
                    buffer[i] = (SYSTEM_LOGICAL_PROCESSOR_INFORMATION)Marshal.PtrToStructure(
                        Item, typeof(SYSTEM_LOGICAL_PROCESSOR_INFORMATION));
                    // Moves the pointer on by one entry per iteration.
                    Item += size;
                }
                return buffer;
            }
            finally
            {
                Marshal.FreeHGlobal(Ptr);
            }
        }
    }
}
