/*
 * Builds the service-definition validation rules and combines their results into one
 * ValidationResult. Eight base rules always apply; the privilege, user-privilege and
 * virtual-account rules are added only when the OS is not Windows XP. ValidationResult runs every
 * rule over the same service objects. It starts from Success and merges each result with Add, so
 * every rule runs even after one has failed.
 */
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Services.Serialization;
using Fennetia.Container.Core.Services.Validation;

namespace Fennetia.Container.Core.Services
{
    internal static class ValidationRulesFactory
    {
        internal static IEnumerable<IValidationRule> ValidationRules()
        {
            var validationRules = new List<IValidationRule>
            {
                new Username(),
                new DuplicateService(),
                new RequiredElements(),
                new StartupType(),
                new StartOnDeploy(),
                new Recovery(),
                new DisplayName(),
                new ServiceIsolation(),
            };

            if (!OSVersion.IsWindowsXp)
            {
                validationRules.Add(new Privileges());
                validationRules.Add(new UserPrivileges());
                validationRules.Add(new VirtualServiceUsername());
            }

            return validationRules;
        }

        internal static ValidationResult ValidationResult(this IEnumerable<IValidationRule> rules, ServiceObject[] serviceObjects)
        {
            return rules.Select(validation => validation.Validate(serviceObjects))
                .Aggregate(Core.ValidationResult.Success, (current, newResult) => current.Add(newResult));
        }
    }
}
