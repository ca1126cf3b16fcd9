/*
 * Validation step that passes or fails solely on the usage token's IsValid flag, ignoring the
 * deployment scope.
 */
using Fennetia.Container.Core.Steps.Validation;
using Fennetia.Container.Core.UsageReporting;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    internal class AssertUsageTokenValid : IValidationStep
    {
        private readonly UsageToken _usageToken;

        public AssertUsageTokenValid(UsageToken usageToken)
        {
            _usageToken = usageToken;
        }

        public ValidationResult Execute(DeploymentScope scope)
        {
            if (_usageToken.IsValid)
            {
                return ValidationResult.Success;
            }

            // No code argument is given here, unlike the usage-location failures.
            return ValidationResult.Failure("Usage token is invalid.");
        }
    }
}
