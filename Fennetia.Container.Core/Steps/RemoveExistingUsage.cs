/*
 * A package step that removes the target's token first and then its usage location.
 */
namespace Fennetia.Container.Core.Steps
{
  public class RemoveExistingUsage : IPackageStep
  {
    public void Execute(IDeploymentTarget deploymentTarget)
    {
      deploymentTarget.RemoveToken();
      deploymentTarget.RemoveUsageLocation();
    }
  }
}
