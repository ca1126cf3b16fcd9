/*
 * Reports usage events for a deployed package by starting Fennetia.Container.Usage.exe from the
 * package's deploy directory with the usage id, event name and deployment scope as arguments.
 * Record waits for that process to exit while RecordAsync returns at once; a failed launch is
 * logged and yields no process, so neither method throws for it. Persist stores the usage id in
 * the registry under the scope's hive.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using log4net;
using Microsoft.Win32;

namespace Fennetia.Container.Core.UsageReporting
{
    public class ContainerUsage
    {
        private readonly DeploymentScope _deploymentScope;
        private readonly string _usageId;
        private readonly ILog _log = LogManager.GetLogger(typeof(ContainerUsage));

        private ContainerUsage(string usageId, DeploymentScope deploymentScope)
        {
            _deploymentScope = deploymentScope;
            _usageId = usageId;
        }

        public static ContainerUsage Create(DeploymentScope deploymentScope)
        {
            // A fresh id is a GUID in "N" format, 32 hex digits without hyphens.
            return Create(Guid.NewGuid().ToString("N"), deploymentScope);
        }

        public static ContainerUsage Create(string usageId, DeploymentScope deploymentScope)
        {
            return new ContainerUsage(usageId, deploymentScope);
        }

        public void RecordAsync(string packageId, string @event)
        {
            // Disposing only releases the handle; the process goes on.
            StartRecordProcess(packageId, @event)?.Dispose();
        }

        public void Record(string packageId, string @event)
        {
            using (var process = StartRecordProcess(packageId, @event))
            {
                process?.WaitForExit();
            }
        }

        private Process StartRecordProcess(string packageId, string @event)
        {
            // Only when the scope has no usage location for the package, and only on Windows
            // before 10 or on Windows 10 with a runtime below 4.6, is TLS 1.2 forced.
            if (String.IsNullOrEmpty(_deploymentScope.UsageLocation(packageId)))
            {
                if (OSVersion.IsLowerThanWindows10 || (OSVersion.IsWindows10 && RuntimeVersion.IsLowerThan46))
                {
                    try
                    {
                        // SecurityProtocol is process-wide; a failure is logged at Info level and
                        // the launch still goes ahead.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    }
                    catch (Exception e)
                    {
                        _log.Info("Failed to set TLS version to 1.2. You can continue to use your package but no usage data will be sent", e);
                    }
                }
            }

            var deployDir = _deploymentScope.GetDeployDir(packageId);

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                Arguments = string.Format("/usageId:{0} /event:{1} /deployType:{2}", _usageId, @event, _deploymentScope),
                FileName = Path.Combine(deployDir, "Fennetia.Container.Usage.exe"),
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = deployDir,
                CreateNoWindow = true
            };

            try
            {
                return Process.Start(startInfo);
            }
            catch(Exception e)
            {
                _log.Error("Failed to report usage: " + e.Message + ", stacktrace: " + e.StackTrace);
            }

            return null;
        }

        public void Persist(string packageId)
        {
            // Without an id nothing is written; the id is stored as the string value
            // DeploymentUsageId under Software\Fennetia\AppAccelerator\<packageId> in the scope's
            // registry hive.
            if (string.IsNullOrEmpty(_usageId)) return;

            Registry.Key
                .Create(Path.Combine(_deploymentScope.RegistryHive, @"Software\Fennetia\AppAccelerator\" + packageId))
                .Write(Registry.Value.Create(RegistryValueKind.String, _usageId, "DeploymentUsageId"));
        }
    }
}
