/*
 * Validation step that fails with code -25 when the configured usage directory is missing or
 * cannot be written. Existence is checked first, so a missing directory is reported as missing
 * rather than as unwritable.
 */
using Fennetia.Container.Core.Steps.Validation;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class AssertUsageLocationValid : IValidationStep
    {
        private readonly string _usageLocation;

        public AssertUsageLocationValid(string usageLocation)
        {
            _usageLocation = usageLocation;
        }

        public ValidationResult Execute(DeploymentScope scope)
        {
            if (!LongPathDirectory.Exists(_usageLocation))
            {
                return ValidationResult.Failure($"Usage location: \"{_usageLocation}\" does not exist.", -25);
            }
            if (!_usageLocation.IsWritable())
            {
                return ValidationResult.Failure($"Usage location: \"{_usageLocation}\" is not writable.", -25);
            }
            return ValidationResult.Success;
        }
    }
}
