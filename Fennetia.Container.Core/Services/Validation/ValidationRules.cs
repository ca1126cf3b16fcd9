/*
 * Defines the checks run over the parsed Services.xml entries. Each rule takes the whole array and
 * returns a ValidationResult. Most rules derive from ServiceRule, which gathers per-service fault
 * messages and folds them into one result with the services error code. DuplicateService compares
 * across services and reuses the same fold. Username, StartupType, DisplayName and
 * ServiceIsolation skip a null value, leaving absent required elements to RequiredElements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Services.Serialization;

namespace Fennetia.Container.Core.Services.Validation
{
    internal interface IValidationRule
    {
        ValidationResult Validate(ServiceObject[] services);
    }

    /// <summary>
    /// A rule that looks at each service on its own; every fault it finds is a failure with the
    /// services file's error code.
    /// </summary>
    internal abstract class ServiceRule : IValidationRule
    {
        public ValidationResult Validate(ServiceObject[] services) => Result(services.SelectMany(Faults));

        protected abstract IEnumerable<string> Faults(ServiceObject service);

        /// <summary>
        /// Starts from Success and adds one failure per fault, so an empty fault list is a success
        /// and three faults give three failures.
        /// </summary>
        internal static ValidationResult Result(IEnumerable<string> faults) =>
            faults.Aggregate(ValidationResult.Success, (result, fault) =>
                result.Add(ValidationResult.Failure(fault, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ServicesScript])));

        /// <summary>
        /// A null value never matches, so callers that want to skip null must check for it first.
        /// </summary>
        protected static bool IsOneOf(string value, params string[] allowed) =>
            allowed.Contains(value, StringComparer.OrdinalIgnoreCase);

        protected static bool IsVirtualAccount(string username) =>
            username != null && username.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase);
    }

    internal class RequiredElements : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            // Whitespace-only values count as missing. For example, a blank Path and no Username
            // give one fault: missing the required elements: Path, Username.
            var missing = new[] { ("Name", service.Name), ("Path", service.Path), ("StartupType", service.StartupType), ("Username", service.Username) }
                .Where(e => string.IsNullOrWhiteSpace(e.Item2)).Select(e => e.Item1).ToList();
            if (missing.Any())
            {
                yield return $"Service '{service.Name}' is missing the required elements: {string.Join(", ", missing)}.";
            }
        }
    }

    internal class DuplicateService : IValidationRule
    {
        public ValidationResult Validate(ServiceObject[] services)
        {
            // Name and display name are de-duplicated within each service first, so a service
            // whose display name equals its name is not reported against itself.
            var names = services.SelectMany(s => new[] { s.Name, s.DisplayName }.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase));
            // Groups across services ignoring case. Service A named Svc and service B displayed as
            // svc give one fault, keyed by the first spelling seen.
            return ServiceRule.Result(names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
                .Select(g => $"The service name or display name '{g.Key}' is used by more than one service."));
        }
    }

    internal class Username : ServiceRule
    {
        /// <summary>
        /// The three built-in names must match exactly, including case, while the NT SERVICE prefix
        /// matches in any case. A null Username is left to RequiredElements.
        /// </summary>
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            // The built-in accounts by the names Sid maps to their well-known SIDs.
            if (service.Username != null && !new[] { "LocalSystem", @"NT Authority\LocalService", @"NT Authority\NetworkService" }.Contains(service.Username) && !IsVirtualAccount(service.Username))
            {
                yield return $"Service '{service.Name}' runs as '{service.Username}'. Services can run as LocalSystem, NT Authority\\LocalService, NT Authority\\NetworkService or an NT SERVICE virtual account.";
            }
        }
    }

    internal class VirtualServiceUsername : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            // Service Foo may run only as NT SERVICE\Foo, in any case, so NT SERVICE\Bar is a
            // fault.
            if (IsVirtualAccount(service.Username) && !string.Equals(service.Username, @"NT SERVICE\" + service.Name, StringComparison.OrdinalIgnoreCase))
            {
                yield return $"Service '{service.Name}' runs as the virtual account '{service.Username}', which must be NT SERVICE\\{service.Name}.";
            }
        }
    }

    internal class StartupType : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            if (service.StartupType != null && !IsOneOf(service.StartupType, "auto", "delayed-auto", "demand", "disabled"))
            {
                yield return $"Service '{service.Name}' has the startup type '{service.StartupType}'. Startup types are auto, delayed-auto, demand or disabled.";
            }
        }
    }

    internal class StartOnDeploy : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            // A null StartupType never equals disabled, so it gives no fault here.
            if (service.StartOnDeploy && IsOneOf(service.StartupType, "disabled"))
            {
                yield return $"Service '{service.Name}' is disabled, so it can not be started on deploy.";
            }
        }
    }

    internal class DisplayName : ServiceRule
    {
        private const int MaximumLength = 256;

        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            // Exactly 256 characters passes; 257 fails.
            if (service.DisplayName != null && service.DisplayName.Length > MaximumLength)
            {
                yield return $"Service '{service.Name}' has a display name longer than {MaximumLength} characters.";
            }
        }
    }

    internal class ServiceIsolation : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            if (service.ServiceIsolation != null && !IsOneOf(service.ServiceIsolation, "none", "unrestricted", "restricted"))
            {
                yield return $"Service '{service.Name}' has the service isolation '{service.ServiceIsolation}'. Service isolations are none, unrestricted or restricted.";
            }
        }
    }

    internal class Recovery : ServiceRule
    {
        protected override IEnumerable<string> Faults(ServiceObject service)
        {
            var recovery = service.Recovery;
            if (recovery == null)
            {
                yield break;
            }

            // Each action is checked on its own and may give up to three faults. Every run action
            // without a Command repeats the same message.
            foreach (var action in recovery.Actions ?? new RecoveryActionObject[0])
            {
                // A missing Type fails, since IsOneOf never matches null.
                if (!IsOneOf(action.Type, "restart", "run", "reboot", "none"))
                {
                    yield return $"Service '{service.Name}' has the recovery action '{action.Type}'. Recovery actions are restart, run, reboot or none.";
                }
                if (action.Delay < 0)
                {
                    yield return $"Service '{service.Name}' has a recovery action with a negative delay.";
                }
                if (IsOneOf(action.Type, "run") && string.IsNullOrWhiteSpace(recovery.Command))
                {
                    yield return $"Service '{service.Name}' has a run recovery action but no recovery command.";
                }
            }

            if (recovery.Reset < 0)
            {
                yield return $"Service '{service.Name}' has a negative recovery reset period.";
            }
        }
    }

    internal class Privileges : ServiceRule
    {
        /// <summary>
        /// Case-sensitive and anchored: SeChangeNotifyPrivilege matches, SeServiceLogonRight does
        /// not.
        /// </summary>
        private static readonly Regex Privilege = new Regex(@"^Se\w+Privilege$");

        /// <summary>
        /// A null entry is tested as the empty string, so it fails and shows as ''.
        /// </summary>
        protected override IEnumerable<string> Faults(ServiceObject service) =>
            (service.RequiredPrivileges ?? new string[0]).Where(p => !Privilege.IsMatch(p ?? string.Empty))
                .Select(p => $"Service '{service.Name}' requires '{p}', which is not a privilege name such as SeChangeNotifyPrivilege.");
    }

    internal class UserPrivileges : ServiceRule
    {
        /// <summary>
        /// Accepts both privilege names and account-right names, such as SeServiceLogonRight.
        /// </summary>
        private static readonly Regex Right = new Regex(@"^Se\w+(Privilege|Right)$");

        protected override IEnumerable<string> Faults(ServiceObject service) =>
            (service.UserPrivileges ?? new string[0]).Where(p => !Right.IsMatch(p ?? string.Empty))
                .Select(p => $"Service '{service.Name}' grants its account '{p}', which is not a privilege or right name such as SeServiceLogonRight.");
    }
}
