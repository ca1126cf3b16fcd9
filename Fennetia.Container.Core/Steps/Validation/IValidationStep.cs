namespace Fennetia.Container.Core.Steps.Validation
{
  /// <summary>
  /// A check run while a workflow validates; its failures stop the workflow.
  /// </summary>
  public interface IValidationStep
  {
    ValidationResult Execute(DeploymentScope scope);
  }
}
