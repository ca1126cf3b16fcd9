/*
 * A validation step that, when OSVersion reports a version below Windows 10 or Windows 10 with
 * RuntimeVersion below 4.6, sets ServicePointManager to TLS 1.2. A failure is only logged, and the
 * step always returns Success.
 */
using Fennetia.Container.Core.Steps.Validation;
using log4net;

namespace Fennetia.Container.Core.Steps
{
  internal class AssertTlsVersionIsValid : IValidationStep
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof (AssertTlsVersionIsValid));

    public ValidationResult Execute(DeploymentScope scope)
    {
      if ((OSVersion.IsLowerThanWindows10 || (OSVersion.IsWindows10 && RuntimeVersion.IsLowerThan46)))
      {
        try
        {
          // This replaces the whole protocol set for the process rather than adding TLS 1.2 to it.
          System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }
        catch (System.Exception ex)
        {
          Log.Info("Failed to set TLS version to 1.2. You can continue to use your package but no usage data will be sent", ex);
        }
      }
      return ValidationResult.Success;
    }
  }
}
