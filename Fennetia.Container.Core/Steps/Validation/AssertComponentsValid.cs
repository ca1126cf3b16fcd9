/*
 * Checks that the container's version is compatible with the AAV components' version for
 * validation. The check passes without comparing anything when either side is missing or
 * unversioned. Otherwise both version strings are parsed and checked with the AavMatchesContainer
 * rule, and a mismatch returns a failure naming both versions.
 */
using System;
using log4net;
using log4net.Repository.Hierarchy;
using Fennetia.Container.Core.Aav;
namespace Fennetia.Container.Core.Steps.Validation
{
    internal class AssertComponentsValid
    {
        private readonly IVersionedComponent _container;
        private readonly AavVersionedComponents _aavVersionedComponents;

        public AssertComponentsValid(IVersionedComponent container, AavVersionedComponents aavVersionedComponents)
        {
            _container = container;
            _aavVersionedComponents = aavVersionedComponents;
        }

        public ValidationResult Execute()
        {
            var aavVersion = _aavVersionedComponents.Version();
            // Either sentinel means there is no AAV version to compare, so the check passes.
            if (aavVersion == VersionedComponent.NotPresent || aavVersion == VersionedComponent.NotVersioned)
            {
                return ValidationResult.Success;
            }

            // The same applies to the container. Both sentinel checks come before any string is
            // parsed as a Version.
            if (_container.Version == VersionedComponent.NotPresent || _container.Version == VersionedComponent.NotVersioned)
            {
                return ValidationResult.Success;
            }

            var versionCheck = VersionCompatibility.Validate(new Version(aavVersion), new Version(_container.Version), VersionCompatibility.AavMatchesContainer);

            if (!versionCheck) return ValidationResult.Failure("Container version " + _container.Version + " does not match AAV version " + aavVersion + ". Major and minor versions must match.");

            return ValidationResult.Success;
        }
    }
}
