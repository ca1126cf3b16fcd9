using System;
using Fennetia.Container.Core.Steps.Validation;

namespace Fennetia.Container.Core.Aav
{
    /// <summary>
    /// Validates, before a deploy or an update, that the AAV binaries are present with one version
    /// and that it matches the container's major and minor version.
    /// </summary>
    public class AavComponent : PackageComponent
    {
        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            deployWorkflow.OnValidationStarted += Validate;
            return ValidationResult.Success;
        }

        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            uninstallWorkflow.OnValidationStarted += Validate;
            return ValidationResult.Success;
        }

        private void Validate(object sender, ValidationEventArgs e)
        {
            var aavComponents = new AavStore(AavStore.DefaultRootPath, Environment.Is64BitOperatingSystem).Components();
            e.Add(new AssertValidAavComponentsAvailable(aavComponents).Execute());
            e.Add(new AssertComponentsValid(VersionedComponent.Deployment(PackageDirectory.DefaultLocation), aavComponents).Execute());
        }
    }
}
