/*
 * Wraps one Services.xml entry as a deployable Windows service. Deploy creates the service with
 * the expanded path and then runs the optional post-install commands built lazily from the entry.
 * Start is separate and acts only when StartOnDeploy is set. Remove stops a running service,
 * deletes it and, when user privileges were granted, takes them back from the account. Equality
 * and hashing go by Name ignoring case, so sets of services collapse names that differ only in
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Services.Serialization;
using log4net;

namespace Fennetia.Container.Core.Services
{
    /// <summary>
    /// A Windows service of the package, created and removed through the service control manager.
    /// Identity is the service name, ignoring case.
    /// </summary>
    public class Service : IDeployable, IRemovable
    {
        /// <summary>
        /// Passed to ServiceWinApi.Start and Stop as the wait bound for each.
        /// </summary>
        private const int TimeOut = 30000;
        private static readonly ILog Log = LogManager.GetLogger("Service");
        private readonly ServiceObject _service;

        public Service(ServiceObject service)
        {
            _service = service;
        }

        public string Name => _service.Name;

        public string Username => _service.Username;

        public bool IsVirtualServiceAccount => Username != null && Username.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when any installed service has this name or display name.
        /// </summary>
        public bool IsInstalled => ServiceController.GetServices().Any(s =>
            string.Equals(s.ServiceName, Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.DisplayName, _service.DisplayName ?? Name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Expands Path, takes the executable part of the command line and trims its quotes before
        /// a case-insensitive compare, so a quoted "%DefaultDir%\svc.exe" -service can match the
        /// bare expanded svc.exe path.
        /// </summary>
        public bool IsProcess(string executable, IVariableExpander expander)
        {
            return string.Equals(new CommandLine(expander.Expand(_service.Path)).Executable.Trim('"'), executable, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A service with no RunConditions never matches.
        /// </summary>
        public bool HasRunConditions(string runCondition)
        {
            return (_service.RunConditions ?? new string[0]).Contains(runCondition, StringComparer.OrdinalIgnoreCase);
        }

        public void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            // The display name falls back to Name, and StartUpType lower-cases the startup type,
            // so Auto is passed as auto.
            ServiceWinApi.Create(Name, _service.DisplayName ?? Name, new StartUpType(_service.StartupType), variableExpander.Expand(_service.Path), _service.Dependencies, Username);
            // PostInstallCommands is an iterator, so each command is built only as the loop
            // reaches it, after the service has been created.
            foreach (var command in PostInstallCommands())
            {
                command.Execute(Name, variableExpander);
            }
        }

        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            if (ServiceWinApi.IsRunning(Name))
            {
                ServiceWinApi.Stop(Name, TimeOut);
            }

            ServiceWinApi.Delete(Name);
            // Undoes the UserPermissions command that Deploy adds under the same condition, so an
            // account with no granted rights is left alone.
            if (_service.UserPrivileges?.Any() ?? false)
            {
                PostUninstallCommand.RemovePermissions(Username).Execute(Name);
            }
        }

        /// <summary>
        /// Starts the service if the package asks for it to be started on deploy.
        /// </summary>
        public void Start()
        {
            if (_service.StartOnDeploy)
            {
                ServiceWinApi.Start(Name, TimeOut);
            }
        }

        public void LogIfNotRunning()
        {
            if (!ServiceWinApi.IsRunning(Name))
            {
                Log.Warn($"The service {Name} is not running.");
            }
        }

        /// <summary>
        /// Yields in a fixed order: description, recovery actions, required privileges, user
        /// permissions, service isolation. Each is yielded only when its element is set and
        /// non-empty. Missing recovery actions become an empty list, and each action is passed as
        /// its (Type, Delay) pair.
        /// </summary>
        private IEnumerable<PostInstallCommand> PostInstallCommands()
        {
            if (!string.IsNullOrEmpty(_service.Description))
            {
                yield return PostInstallCommand.Description(_service.Description);
            }

            var recovery = _service.Recovery;
            if (recovery != null)
            {
                yield return PostInstallCommand.RecoveryActions(
                    (recovery.Actions ?? new RecoveryActionObject[0]).Select(a => Tuple.Create(a.Type, a.Delay)),
                    recovery.Reset, recovery.Command, recovery.RebootMessage);
            }

            if (_service.RequiredPrivileges?.Any() ?? false)
            {
                yield return PostInstallCommand.RequiredPrivileges(_service.RequiredPrivileges);
            }

            if (_service.UserPrivileges?.Any() ?? false)
            {
                yield return PostInstallCommand.UserPermissions(Username, _service.UserPrivileges);
            }

            if (!string.IsNullOrEmpty(_service.ServiceIsolation))
            {
                yield return PostInstallCommand.ServiceIsolation(_service.ServiceIsolation);
            }
        }

        public override bool Equals(object obj) => string.Equals(Name, (obj as Service)?.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lower-cases the name so names that are equal under the case-insensitive Equals share a
        /// hash. A null Name hashes to 0.
        /// </summary>
        public override int GetHashCode() => Name?.ToLowerInvariant().GetHashCode() ?? 0;

        public override string ToString() => Name;
    }

    /// <summary>
    /// The start type as sc.exe names it: auto, delayed-auto, demand or disabled.
    /// </summary>
    public sealed class StartUpType
    {
        private readonly string _name;

        /// <summary>
        /// Null stays null. For example, Delayed-Auto becomes delayed-auto.
        /// </summary>
        public StartUpType(string name)
        {
            _name = name?.ToLowerInvariant();
        }

        public override string ToString() => _name;
    }
}
