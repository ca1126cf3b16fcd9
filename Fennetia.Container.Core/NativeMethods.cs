using System;
using System.Runtime.InteropServices;

namespace Fennetia.Container.Core
{
    [Flags]
    internal enum MoveFileFlags
    {
        ReplaceExisting = 0x1,
        CopyAllowed = 0x2,
        DelayUntilReboot = 0x4,
        WriteThrough = 0x8
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// With a null new name and DelayUntilReboot, Windows deletes the file at the next restart.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags);
    }
}
