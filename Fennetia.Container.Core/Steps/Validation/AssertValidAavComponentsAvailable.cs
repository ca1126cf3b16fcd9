/*
 * Checks the AAV components in order: binaries must exist, and then their versions must agree. It
 * returns the failure message of the first check that fails, or Success if both pass.
 */
using Fennetia.Container.Core.Aav;

namespace Fennetia.Container.Core.Steps.Validation
{
  public class AssertValidAavComponentsAvailable
  {
    private readonly AavVersionedComponents _aavVersionedComponents;

    public AssertValidAavComponentsAvailable(AavVersionedComponents aavVersionedComponents)
    {
      _aavVersionedComponents = aavVersionedComponents;
    }

    public ValidationResult Execute()
    {
      if (!_aavVersionedComponents.HasBinaries())
        return ValidationResult.Failure(
          "No AAV binaries could be found.");

      // This is reached only after binaries are found, so an empty set reports the
      // missing-binaries message instead.
      if (!_aavVersionedComponents.HasConsistentVersion())
        return ValidationResult.Failure(
          "AAV components must all have the same version.");

      return ValidationResult.Success;
    }
  }
}
