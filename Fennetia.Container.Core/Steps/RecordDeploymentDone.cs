/*
 * A package step that only calls the target's RecordDeploymentDone.
 */
namespace Fennetia.Container.Core.Steps
{
  internal class RecordDeploymentDone : IPackageStep
  {
    public void Execute(IDeploymentTarget deploymentTarget)
    {
      deploymentTarget.RecordDeploymentDone();
    }
  }
}
