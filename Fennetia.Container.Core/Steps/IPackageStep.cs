namespace Fennetia.Container.Core.Steps
{
  /// <summary>
  /// A step run against the deployment target while a workflow executes.
  /// </summary>
  public interface IPackageStep
  {
    void Execute(IDeploymentTarget deploymentTarget);
  }
}
