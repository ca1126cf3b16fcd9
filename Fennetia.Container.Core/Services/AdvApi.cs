/*
 * Wraps the advapi32 functions for managing Windows services and for granting or removing account
 * rights. The service part mirrors the service control manager API with flags, enums, structs and
 * P/Invoke signatures. Handles returned by those functions stay with the caller until
 * ScCloseServiceHandle. The LSA part is private behind two methods. Each one opens a policy handle
 * in WithPolicy and resolves the account's SID inside that policy's callback. It then makes one
 * rights call, always closes the handle and turns any non-zero NTSTATUS into a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Fennetia.Container.Core.Services
{
    /// <summary>
    /// The advapi32 functions of the service control manager and of the local security authority
    /// that ServiceWinApi and the post-install commands call.
    /// </summary>
    internal static class AdvApi
    {
        /// <summary>
        /// AllAccess 0xF003F is 0xF0000 of standard rights plus 0x3F, which covers all three listed
        /// bits and three unnamed ones.
        /// </summary>
        [Flags]
        public enum ServiceControlManagerAccess : uint
        {
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            AllAccess = 0xF003F
        }

        /// <summary>
        /// AllAccess 0xF01FF is 0xF0000 plus 0x1FF, covering every listed right and further ones
        /// not named here.
        /// </summary>
        [Flags]
        public enum ServiceAccess : uint
        {
            QueryConfig = 0x0001,
            ChangeConfig = 0x0002,
            QueryStatus = 0x0004,
            EnumerateDependents = 0x0008,
            Start = 0x0010,
            Stop = 0x0020,
            AllAccess = 0xF01FF
        }

        /// <summary>
        /// The numbers are the start type codes CreateServiceW takes, so values pass straight
        /// through the signature.
        /// </summary>
        public enum ServiceStartupTypes : uint
        {
            Automatic = 2,
            Manual = 3,
            Disabled = 4
        }

        /// <summary>
        /// Compared against currentState; a state outside 1 to 4 matches none of these names.
        /// </summary>
        public enum ServiceStatusTypes
        {
            Stopped = 1,
            StartPending = 2,
            StopPending = 3,
            Running = 4
        }

        public enum ServiceControlCommands : uint
        {
            Stop = 1
        }

        /// <summary>
        /// Filter for EnumDependentServicesW; ServiceStateAll is active (1) or inactive (2)
        /// combined.
        /// </summary>
        public enum ServiceStates : uint
        {
            ServiceActive = 1,
            ServiceInactive = 2,
            ServiceStateAll = 3
        }

        /// <summary>
        /// SERVICE_STATUS_PROCESS; its first seven fields are SERVICE_STATUS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatusProcess
        {
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
            public int processId;
            public int serviceFlags;
        }

        /// <summary>
        /// ENUM_SERVICE_STATUSW, with its SERVICE_STATUS laid out inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EnumServiceStatus
        {
            /// <summary>
            /// Field order and types must match the native layout, since entries are read from raw
            /// memory; the two strings are marshalled from Unicode pointers.
            /// </summary>
            public string pServiceName;
            public string pDisplayName;
            public int serviceType;
            public int currentState;
            public int controlsAccepted;
            public int win32ExitCode;
            public int serviceSpecificExitCode;
            public int checkPoint;
            public int waitHint;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceDelayedAutoStartInfo
        {
            /// <summary>
            /// A managed bool in a struct marshals as a 4-byte BOOL by default, which matches the
            /// native field.
            /// </summary>
            public bool delayedAutoStart;
        }

        /// <summary>
        /// Returns IntPtr.Zero on failure; SetLastError lets callers read the cause with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr ScOpenScManager(string machineName, string databaseName, ServiceControlManagerAccess desiredAccess);

        /// <summary>
        /// tagId is an array so callers can pass null when no load-order tag is wanted.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr ScCreateService(IntPtr serviceControlManager, string serviceName, string displayName,
            ServiceAccess desiredAccess, uint serviceType, ServiceStartupTypes startType, uint errorControl, string binaryPathName,
            string loadOrderGroup, int[] tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr ScOpenService(IntPtr serviceControlManager, string serviceName, ServiceAccess desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScStartService(IntPtr service, int numberOfArguments, string[] arguments);

        [DllImport("advapi32.dll", EntryPoint = "ControlService", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScControlService(IntPtr service, ServiceControlCommands control, ref ServiceStatusProcess status);

        [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScDeleteService(IntPtr service);

        /// <summary>
        /// bufferSize and bytesNeeded are byte counts, and infoLevel selects which structure is
        /// written into buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceStatusEx", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScQueryServiceStatusEx(IntPtr service, int infoLevel, IntPtr buffer, int bufferSize, out int bytesNeeded);

        /// <summary>
        /// Fills the caller's buffer with EnumServiceStatus entries and counts them in
        /// servicesReturned; bytesNeeded reports the size required when the buffer is too small.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "EnumDependentServicesW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScEnumDependentServices(IntPtr service, ServiceStates serviceState, IntPtr services, int bufferSize, out int bytesNeeded, out int servicesReturned);

        /// <summary>
        /// info points to a structure chosen by infoLevel, such as ServiceDelayedAutoStartInfo.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScChangeServiceConfig2(IntPtr service, uint infoLevel, IntPtr info);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScCloseServiceHandle(IntPtr serviceHandle);

        /// <summary>
        /// Both rights are requested together when the policy is opened in WithPolicy.
        /// </summary>
        private const uint PolicyCreateAccount = 0x00000010;
        private const uint PolicyLookupNames = 0x00000800;
        /// <summary>
        /// The NTSTATUS that RemoveAllPermissions turns into success.
        /// </summary>
        private const uint StatusObjectNameNotFound = 0xC0000034;

        [StructLayout(LayoutKind.Sequential)]
        private struct LsaObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LsaUnicodeString
        {
            /// <summary>
            /// Both lengths are byte counts, not character counts.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;
        }

        /// <summary>
        /// The LSA functions return NTSTATUS codes instead of BOOL, so failures are checked through
        /// ThrowOnFailure rather than the last Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes objectAttributes, uint desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LsaUnicodeString[] userRights, uint countOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaRemoveAccountRights(IntPtr policyHandle, byte[] accountSid, [MarshalAs(UnmanagedType.U1)] bool allRights, LsaUnicodeString[] userRights, uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        /// <summary>
        /// Maps an NTSTATUS to the Win32 error code that Win32Exception expects.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        /// <summary>
        /// Grants the account the given privileges and rights, e.g. SeServiceLogonRight.
        /// </summary>
        public static void AddPermissions(string username, string[] rights)
        {
            // "SeServiceLogonRight" has 19 characters, so Length is 38 bytes and MaximumLength is
            // 40, leaving room for a terminator.
            var lsaRights = rights.Select(r => new LsaUnicodeString
            {
                Buffer = r,
                Length = (ushort)(r.Length * sizeof(char)),
                MaximumLength = (ushort)((r.Length + 1) * sizeof(char))
            }).ToArray();
            // The SID is resolved inside the callback, after the policy opens, so a failed lookup
            // still reaches the finally block that closes the handle.
            WithPolicy(policy => LsaAddAccountRights(policy, AccountSid(username), lsaRights, (uint)lsaRights.Length));
        }

        /// <summary>
        /// Takes every privilege and right from the account; an account that holds none is left as
        /// it is.
        /// </summary>
        public static void RemoveAllPermissions(string username)
        {
            WithPolicy(policy =>
            {
                // With allRights true no list is passed, so the count must be zero.
                var status = LsaRemoveAccountRights(policy, AccountSid(username), true, null, 0);
                // Turning the not-found status into 0 lets ThrowOnFailure accept it.
                return status == StatusObjectNameNotFound ? 0 : status;
            });
        }

        private static byte[] AccountSid(string username)
        {
            // The built-in service accounts have well-known SIDs; other names are looked up.
            var wellKnownSid = Licensing.Sid.FromUsername(username);
            // An unchanged name from Sid.FromUsername selects the account lookup; any other result
            // is parsed as a SID string.
            var sid = wellKnownSid != username
                ? new SecurityIdentifier(wellKnownSid)
                : (SecurityIdentifier)new NTAccount(username).Translate(typeof(SecurityIdentifier));
            // The LSA calls take the SID as bytes, so it is copied into its binary form.
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            return bytes;
        }

        private static void WithPolicy(Func<IntPtr, uint> call)
        {
            // A default structure has every field zero, and that is what LsaOpenPolicy receives.
            var attributes = new LsaObjectAttributes();
            // IntPtr.Zero as the system name means the local machine; if opening fails no handle
            // exists, so the throw happens before the try block.
            ThrowOnFailure(LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyCreateAccount | PolicyLookupNames, out var policy));
            try
            {
                ThrowOnFailure(call(policy));
            }
            finally
            {
                // LsaClose's status is ignored so it cannot replace an exception already thrown by
                // the call.
                LsaClose(policy);
            }
        }

        private static void ThrowOnFailure(uint status)
        {
            // Only zero counts as success; any other status, including informational or warning
            // codes, throws.
            if (status != 0)
            {
                throw new Win32Exception(LsaNtStatusToWinError(status));
            }
        }
    }
}
