/*
 * Creates, deletes, starts, stops and queries Windows services through the Service Control Manager
 * calls wrapped by AdvApi. Each public method opens a manager handle, then a service handle
 * through GetService, does its work and closes both with CloseServiceHandles. Win32 error codes
 * become InvalidOperationException. Start and Stop poll the status through WaitForStatusChange
 * until the service leaves its pending state or the millisecond timeout passes. Stop first stops
 * the dependent services, waiting on each in the same way.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fennetia.Container.Core.Services
{
    public static class ServiceWinApi
    {
        /// <summary>
        /// Service type given at creation: the service runs in its own process.
        /// </summary>
        private const uint ServiceOwnProcess = 0x00000010;
        /// <summary>
        /// Error-control level given at creation.
        /// </summary>
        private const uint ServiceErrorNormal = 0x1;
        /// <summary>
        /// Info level for ScChangeServiceConfig2 that sets the delayed auto-start flag after the
        /// service exists.
        /// </summary>
        private const uint ServiceConfigDelayedAutoStart = 3;
        /// <summary>
        /// Error returned when a buffer is too small; StopDependents relies on it to learn the size
        /// it must allocate.
        /// </summary>
        private const uint ErrorMoreData = 0xea;
        /// <summary>
        /// Win32 error codes that Start maps to readable messages, and that StopService checks so
        /// that a stop of a service that is not running is tolerated.
        /// </summary>
        private const int RequiredPrivilegesError = 1297;
        private const int DependencyServiceDoesNotExist = 1008;
        private const int DependencyDeleted = 1075;
        private const int UserDoesNotExist = 1057;
        private const int FileNotFound = 2;
        private const int AccessDenied = 5;
        private const int ServiceNotActive = 1062;
        /// <summary>
        /// Lower and upper bounds, in milliseconds, for each poll interval in WaitForStatusChange.
        /// </summary>
        private const int OneSecond = 1000;
        private const int TenSeconds = 10000;
        /// <summary>
        /// Separator for the dependency list, which is passed as null-separated names.
        /// </summary>
        private const string NullTerminator = "\0";
        private const int MaximumServiceNameLength = 256;

        public static void Create(
            string name,
            string displayName,
            StartUpType startType,
            string imagePath,
            string[] dependentServiceNames,
            string username)
        {
            // The name length is checked before any handle is opened, so there is nothing to close
            // when it fails.
            if (name.Length > MaximumServiceNameLength)
            {
                throw new InvalidOperationException("Failed to create Service. The service name must be less than 256 characters.");
            }

            // The manager is opened with full access, which creating a service needs.
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.AllAccess);
            var delayedStart = false;
            // For "delayed-auto" the start flag is Automatic and delayedStart is set, so the delay
            // is applied in a second call after creation.
            var flags = GetStartupTypeFlag(startType, ref delayedStart);

            // Dependencies are joined into a multi-string: ["a","b"] becomes "a\0b\0", and the
            // marshalled string's own terminator closes the list. A null or empty array passes
            // null, meaning no dependencies.
            var schService = AdvApi.ScCreateService(
                        schSCManager,
                        name,
                        displayName,
                        AdvApi.ServiceAccess.AllAccess,
                        ServiceOwnProcess,
                        flags,
                        ServiceErrorNormal,
                        imagePath,
                        null,
                        null,
                        dependentServiceNames == null || dependentServiceNames.Length == 0 ? null : string.Join(NullTerminator, dependentServiceNames) + NullTerminator,
                        username,
                        null);

            if (schService == IntPtr.Zero)
            {
                // The error is read before CloseServiceHandles, whose own API calls could replace
                // the last Win32 error.
                var lastError = Marshal.GetLastWin32Error();
                CloseServiceHandles(schSCManager, schService);

                if (lastError == UserDoesNotExist)
                {
                    throw new InvalidOperationException("Service has not been installed because the user account doesn't exist or is not a service account.");
                }

                throw new InvalidOperationException($"Failed to create Service. Error code {lastError}");
            }

            if (delayedStart)
            {
                var serviceDelayedAutoStartInfo = new AdvApi.ServiceDelayedAutoStartInfo { delayedAutoStart = true };
                // Unmanaged memory for the struct that ScChangeServiceConfig2 reads; the finally
                // frees it on both success and failure.
                IntPtr intPtrToSetDelayedStart = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AdvApi.ServiceDelayedAutoStartInfo)));

                try
                {
                    Marshal.StructureToPtr(serviceDelayedAutoStartInfo, intPtrToSetDelayedStart, true);

                    if (!AdvApi.ScChangeServiceConfig2(
                        schService,
                        ServiceConfigDelayedAutoStart,
                        intPtrToSetDelayedStart))
                    {
                        // Both handles are closed here because the throw skips the
                        // CloseServiceHandles call at the end of the method.
                        var lastError = Marshal.GetLastWin32Error();
                        CloseServiceHandles(schSCManager, schService);
                        throw new InvalidOperationException($"Failed to Service to delayed start. Error code {lastError}");
                    }
                }
                finally
                {
                    if (!intPtrToSetDelayedStart.Equals(IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(intPtrToSetDelayedStart);
                    }
                }
            }

            CloseServiceHandles(schSCManager, schService);
        }

        /// <summary>
        /// Marks the named service for deletion. GetService throws, closing the manager, if the
        /// service cannot be opened.
        /// </summary>
        public static void Delete(string name)
        {
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.AllAccess);
            var schService = GetService(name, schSCManager, AdvApi.ServiceAccess.AllAccess);

            if (!AdvApi.ScDeleteService(schService))
            {
                var lastError = Marshal.GetLastWin32Error();
                CloseServiceHandles(schSCManager, schService);
                throw new InvalidOperationException($"Failed to delete Service status. Error code {lastError}");
            }
            CloseServiceHandles(schSCManager, schService);
        }

        public static void Start(string name, int timeOut)
        {
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.EnumerateService);
            var schService = GetService(name, schSCManager, AdvApi.ServiceAccess.AllAccess);

            // A service already in StartPending is not started again; the method goes straight to
            // waiting, so a second Start during startup waits instead of failing.
            if (GetStatus(schService).currentState != (int)AdvApi.ServiceStatusTypes.StartPending)
            {
                if (!AdvApi.ScStartService(schService, 0, null))
                {
                    var lastError = Marshal.GetLastWin32Error();
                    CloseServiceHandles(schSCManager, schService);
                    // The known codes get specific inner messages; any other code is reported as a
                    // number.
                    switch (lastError)
                    {
                        case AccessDenied:
                            throw new InvalidOperationException("Failed to start service", new Exception("Access is denied"));
                        case DependencyServiceDoesNotExist:
                        case DependencyDeleted:
                            throw new InvalidOperationException("Failed to start service", new Exception("The dependency service does not exist or has been marked for deletion"));
                        case RequiredPrivilegesError:
                            throw new InvalidOperationException("Failed to start service", new Exception("The privileges required by the service do not exist in the service account."));
                        case FileNotFound:
                            throw new InvalidOperationException("Failed to start service", new Exception("The system cannot find the file specified"));
                        default:
                            throw new InvalidOperationException("Failed to start service", new Exception($"Failed to start Service. Error code {lastError}"));
                    }
                }
            }

            // Returns once the state is no longer StartPending, whatever state follows, or throws
            // TimeoutException; the handles are closed in both cases.
            try
            {
                WaitForStatusChange(timeOut, schService, AdvApi.ServiceStatusTypes.StartPending);
            }
            finally
            {
                CloseServiceHandles(schSCManager, schService);
            }
        }

        /// <summary>
        /// Stops the dependents first, since the manager refuses to stop a service whose dependents
        /// are still running. Each dependent and the service itself gets the full timeout, so with
        /// two dependents and a timeout of 30000 the call can wait roughly three times that long.
        /// </summary>
        public static void Stop(string name, int timeOut)
        {
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.AllAccess);
            var schService = GetService(name, schSCManager, AdvApi.ServiceAccess.AllAccess);

            try
            {
                StopDependents(schSCManager, schService, timeOut);
                StopService(schService, timeOut);
            }
            finally
            {
                CloseServiceHandles(schSCManager, schService);
            }
        }

        /// <summary>
        /// Opens the service with query rights only. Any pending state counts as not running.
        /// </summary>
        public static bool IsRunning(string name)
        {
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.EnumerateService);
            var schService = GetService(name, schSCManager, AdvApi.ServiceAccess.QueryStatus);
            var result = GetStatus(schService).currentState == (int) AdvApi.ServiceStatusTypes.Running;

            CloseServiceHandles(schSCManager, schService);

            return result;
        }

        /// <summary>
        /// Any pending state counts as not stopped, so both IsRunning and IsStopped can return
        /// false during a transition.
        /// </summary>
        public static bool IsStopped(string name)
        {
            var schSCManager = GetServiceControlManager(AdvApi.ServiceControlManagerAccess.EnumerateService);
            var schService = GetService(name, schSCManager, AdvApi.ServiceAccess.QueryStatus);
            var result = GetStatus(schService).currentState == (int) AdvApi.ServiceStatusTypes.Stopped;

            CloseServiceHandles(schSCManager, schService);

            return result;
        }
        /// <summary>
        /// Callers also pass IntPtr.Zero here as the service after a failed open, together with a
        /// valid manager.
        /// </summary>
        private static void CloseServiceHandles(IntPtr manager, IntPtr service)
        {
            AdvApi.ScCloseServiceHandle(manager);
            AdvApi.ScCloseServiceHandle(service);
        }

        /// <summary>
        /// Chooses by the text of startType.ToString(), so the values must render exactly as these
        /// lowercase strings; any other text falls back to Automatic.
        /// </summary>
        private static AdvApi.ServiceStartupTypes GetStartupTypeFlag(StartUpType startType, ref bool delayedStart)
        {
            switch (startType.ToString())
            {
                case "auto":
                    return AdvApi.ServiceStartupTypes.Automatic;
                case "delayed-auto":
                    delayedStart = true;
                    return AdvApi.ServiceStartupTypes.Automatic;
                case "demand":
                    return AdvApi.ServiceStartupTypes.Manual;
                case "disabled":
                    return AdvApi.ServiceStartupTypes.Disabled;
                default:
                    return AdvApi.ServiceStartupTypes.Automatic;
            }
        }

        /// <summary>
        /// Polls while the state equals the given pending state. Each sleep is waitHint/10 clamped
        /// to 1 to 10 seconds: a hint of 30000 gives 3000 ms, 5000 gives 1000 ms and 200000 gives
        /// 10000 ms. The timeout is checked against the total slept time before each sleep, so the
        /// wait can overrun by one interval. With a timeout of 5000 and 3000 ms sleeps, it sleeps
        /// to 6000 before throwing. Even a timeout of 0 sleeps once if the service is pending.
        /// </summary>
        private static void WaitForStatusChange(int timeOut, IntPtr schService, AdvApi.ServiceStatusTypes currentStatusTypes)
        {
            var status = GetStatus(schService);
            var currentWaitTime = 0;
            while (status.currentState == (int)currentStatusTypes)
            {
                if (currentWaitTime > timeOut)
                {
                    throw new TimeoutException($"Timeout limit ({timeOut}ms) reached.");
                }

                var sleep = status.waitHint / 10;
                if (sleep < OneSecond)
                {
                    sleep = OneSecond;
                }
                else if (sleep > TenSeconds)
                {
                    sleep = TenSeconds;
                }
                Thread.Sleep(sleep);
                currentWaitTime += sleep;

                status = GetStatus(schService);
            }
        }

        private static IntPtr GetServiceControlManager(AdvApi.ServiceControlManagerAccess access)
        {
            var schSCManager = AdvApi.ScOpenScManager(null, null, access);

            if (schSCManager == IntPtr.Zero)
            {
                // A zero handle means failure, and the error code is read at once.
                throw new InvalidOperationException($"Failed to get Service Control Manager. Error code {Marshal.GetLastWin32Error()}");
            }

            return schSCManager;
        }

        /// <summary>
        /// If the open fails, the manager handle passed in is closed here before throwing, so
        /// callers need not close it. On success the caller owns both handles.
        /// </summary>
        private static IntPtr GetService(string name, IntPtr manager, AdvApi.ServiceAccess access)
        {
            var schService = AdvApi.ScOpenService(manager, name, access);

            if (schService == IntPtr.Zero)
            {
                var lastError = Marshal.GetLastWin32Error();
                CloseServiceHandles(manager, schService);
                throw new InvalidOperationException($"Failed to open Service. Error code {lastError}");
            }

            return schService;
        }

        private static void StopService(IntPtr schService, int timeOut)
        {
            // Receives the status that ScControlService reports; the wait that follows reads the
            // state again through GetStatus.
            var status = new AdvApi.ServiceStatusProcess();
            // A stop already in progress is not sent again; either way the method waits for
            // StopPending to end. A refused stop fails, except for a service that is not running,
            // such as a stopped dependent.
            if (GetStatus(schService).currentState != (int)AdvApi.ServiceStatusTypes.StopPending
                && !AdvApi.ScControlService(schService, AdvApi.ServiceControlCommands.Stop, ref status)
                && Marshal.GetLastWin32Error() != ServiceNotActive)
            {
                throw new InvalidOperationException($"Failed to stop Service. Error code {Marshal.GetLastWin32Error()}");
            }

            WaitForStatusChange(timeOut, schService, AdvApi.ServiceStatusTypes.StopPending);
        }

        /// <summary>
        /// Uses the two-call sizing pattern. The first call, with no buffer, succeeds only when
        /// there are no dependents; otherwise ErrorMoreData reports the bytes needed, and the
        /// second call fills a buffer of that size. Each dependent is stopped in enumeration order
        /// with the same timeout. If a dependent cannot be opened, the loop stops and the main
        /// service is left running.
        /// </summary>
        private static void StopDependents(IntPtr manager, IntPtr schService, int timeOut)
        {
            int bytesNeeded;
            int numberOfEntries;

            if (AdvApi.ScEnumDependentServices(schService,
                AdvApi.ServiceStates.ServiceStateAll, IntPtr.Zero, 0, out bytesNeeded, out numberOfEntries))
            {
                // No dependent services
                return;
            }

            if (Marshal.GetLastWin32Error() != ErrorMoreData)
            {
                throw new InvalidOperationException($"Failed to enumerate dependent Services. Error code {Marshal.GetLastWin32Error()}");
            }

            var ptrDependentServices = Marshal.AllocHGlobal(bytesNeeded);
            try
            {
                if (!AdvApi.ScEnumDependentServices(schService,
                    AdvApi.ServiceStates.ServiceStateAll, ptrDependentServices, bytesNeeded, out bytesNeeded, out numberOfEntries))
                {
                    throw new InvalidOperationException($"Failed to get Service status. Error code {Marshal.GetLastWin32Error()}");
                }

                int structSize = Marshal.SizeOf(typeof(AdvApi.EnumServiceStatus));
                var ptrDependent = ptrDependentServices;

                // Entries are EnumServiceStatus structs stored back to back, so the pointer
                // advances by the struct size each time.
                for (var i = 0; i < numberOfEntries; i++)
                {
                    var enumerateService = (AdvApi.EnumServiceStatus)Marshal.PtrToStructure(ptrDependent, typeof(AdvApi.EnumServiceStatus));
                    // Only query and stop rights are asked for, which is what StopService needs.
                    var dependentService = AdvApi.ScOpenService(manager, enumerateService.pServiceName, AdvApi.ServiceAccess.QueryStatus | AdvApi.ServiceAccess.Stop);

                    if (dependentService == IntPtr.Zero)
                    {
                        throw new InvalidOperationException("The dependency service does not exist or has been marked for deletion");
                    }

                    try
                    {
                        StopService(dependentService, timeOut);
                    }
                    finally
                    {
                        // The dependent's handle is closed even when StopService throws.
                        AdvApi.ScCloseServiceHandle(dependentService);
                    }

                    ptrDependent = ptrDependent + structSize;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptrDependentServices);
            }
        }

        /// <summary>
        /// The first query only fills bytesNeeded and its result is ignored. The second fills the
        /// buffer, which is copied into a managed struct before the finally frees it.
        /// </summary>
        private static AdvApi.ServiceStatusProcess GetStatus(IntPtr schService)
        {
            var buffer = IntPtr.Zero;
            try
            {
                int bytesNeeded;

                AdvApi.ScQueryServiceStatusEx(schService,
                    0, buffer, 0, out bytesNeeded);

                buffer = Marshal.AllocHGlobal(bytesNeeded);

                if (!AdvApi.ScQueryServiceStatusEx(schService,
                    0, buffer, bytesNeeded, out bytesNeeded))
                {
                    throw new InvalidOperationException($"Failed to query Service status. Error code {Marshal.GetLastWin32Error()}");
                }
                return (AdvApi.ServiceStatusProcess)Marshal.PtrToStructure(buffer, typeof(AdvApi.ServiceStatusProcess));
            }
            finally
            {
                if (!buffer.Equals(IntPtr.Zero))
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
