/*
 * Managed front end to a native package hashing library that ships as separate 32-bit and 64-bit
 * DLLs exporting the same functions. Each public method checks Environment.Is64BitProcess and
 * forwards to the import bound to the matching DLL, so only the DLL for the current bitness is
 * loaded. Calculate passes back the native status code unchanged for callers to compare against
 * the constants. The version queries return the library's strings, and the list query is split on
 * commas.
 */
using System.Runtime.InteropServices;

namespace Fennetia.Container.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    [JetBrains.Annotations.PublicAPI]
    public static class PackageHashApi
    {
        /// <summary>
        /// Values for comparing with the result of Calculate; none of the methods here check them
        /// themselves.
        /// </summary>
        public const int HashSuccess = 0;
        public const int BadParam = -1;
        public const int BufferTooSmall = -2;
        public const int VersionNotFound = -3;
        public const int HashingError = -4;
        
        /// <summary>
        /// Every import pairs a 32-bit and a 64-bit DLL under the same entry point; CharSet.Unicode
        /// marshals strings as UTF-16 and Cdecl matches the export's calling convention.
        /// </summary>
        [DllImport("Fennetia.Licence.Hashing.32.dll", EntryPoint = "calculatePackageHash", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CalculatePackageHash32(string packagePath, StringBuilder hashOutputBuffer, ref uint bufSize, string hashVersion);
        [DllImport("Fennetia.Licence.Hashing.64.dll", EntryPoint = "calculatePackageHash", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CalculatePackageHash64(string packagePath, StringBuilder hashOutputBuffer, ref uint bufSize, string hashVersion);
        
        [DllImport("Fennetia.Licence.Hashing.32.dll", EntryPoint = "getPackageHashVersionList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashVersionList32();
        [DllImport("Fennetia.Licence.Hashing.64.dll", EntryPoint = "getPackageHashVersionList", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashVersionList64();

        [DllImport("Fennetia.Licence.Hashing.32.dll", EntryPoint = "getPackageHashLatestVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashLatestVersion32();
        [DllImport("Fennetia.Licence.Hashing.64.dll", EntryPoint = "getPackageHashLatestVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashLatestVersion64();
        
        [DllImport("Fennetia.Licence.Hashing.32.dll", EntryPoint = "getPackageHashVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashVersion32(string hashInput);
        [DllImport("Fennetia.Licence.Hashing.64.dll", EntryPoint = "getPackageHashVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern string GetPackageHashVersion64(string hashInput);
        
        /// <summary>
        /// hashOutputBuffer is marshalled as a writable character buffer, and bufSize is passed by
        /// ref, so the native function can read the capacity and change the caller's value.
        /// </summary>
        public static int Calculate(string packagePath, StringBuilder hashOutputBuffer, ref uint bufSize, string hashVersion)
        {
            // A process can only load a DLL of its own bitness, which is why the branch tests the
            // process and not the operating system.
            if (!Environment.Is64BitProcess)
            {
                return CalculatePackageHash32(packagePath, hashOutputBuffer, ref bufSize, hashVersion);
            }
            
            return CalculatePackageHash64(packagePath, hashOutputBuffer, ref bufSize, hashVersion);
        }

        /// <summary>
        /// Returns whatever string the native getPackageHashVersion gives for hashInput, without
        /// checking it.
        /// </summary>
        public static string Version(string hashInput)
        {
            if (!Environment.Is64BitProcess)
            {
                return GetPackageHashVersion32(hashInput);
            }

            return GetPackageHashVersion64(hashInput);
        }

        /// <summary>
        /// The native call and Split run immediately; only the Trim is deferred until enumeration.
        /// For example, "a, b" yields "a" and "b".
        /// </summary>
        public static IEnumerable<string> AvailablePackageHashVersions()
        {
            if (!Environment.Is64BitProcess)
            {
                return GetPackageHashVersionList32().Split(',').Select(v => v.Trim());
            }

            return GetPackageHashVersionList64().Split(',').Select(v => v.Trim());
        }

        public static string LatestPackageHashVersion()
        {
            if (!Environment.Is64BitProcess)
            {
                return GetPackageHashLatestVersion32();
            }

            return GetPackageHashLatestVersion64();
        }
    }
}
