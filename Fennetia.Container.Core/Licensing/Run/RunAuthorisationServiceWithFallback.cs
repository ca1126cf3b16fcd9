/*
 * Tries run authorisation with a primary service and, only when that fails, with a fallback built
 * on demand. The fallback factory runs once and its service is then reused. When both fail, the
 * result or exception lists each side's messages.
 */
using System;
using log4net;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class RunAuthorisationServiceWithFallback : IRunAuthorisationService
	{
		private readonly IRunAuthorisationService _first;
		private readonly Func<IRunAuthorisationService> _fallback;
		private readonly static ILog Log = LogManager.GetLogger("LicenseService");

		private IRunAuthorisationService Second
		{
			get
			{
				var value = _second;
				if (value != null)
				{
					return value;
				}
				// Caches the created service. If the factory returns null, it is called again on
				// the next access.
				return _second = _fallback();
			}
		}
		private IRunAuthorisationService _second;

		public RunAuthorisationServiceWithFallback(IRunAuthorisationService first, Func<IRunAuthorisationService> fallback)
		{
			_first = first;
			_fallback = fallback;
		}

		public ValidationResult IsRunAuthorised(DeploymentScope scope)
		{
			var firstResult = _first.IsRunAuthorised(scope);
			if (!firstResult.IsValid)
			{
				Log.Info("Run authorisation failed for the run token. Attempting to use the refresh token.");
				// Messages are joined with commas, one side per line. For example, first
				// ["expired"] and second ["wrong machine"] give "Original token error: expired"
				// and "Fallback token error: wrong machine".
				var secondResult = Second.IsRunAuthorised(scope);
				if (!secondResult.IsValid)
				{
					return ValidationResult.Failure(
						"Run authorisation failed for both the run token and the refresh token." + Environment.NewLine +
						"Original token error: " + String.Join(",", firstResult.ValidationMessages) + Environment.NewLine +
						"Fallback token error: " + String.Join(",", secondResult.ValidationMessages),
						ExitCode.InvalidLicence);
				}

				return secondResult;
			}

			return firstResult;
		}

		public void ReportRun(DeploymentScope scope)
		{
			// Validation runs again before reporting, so usage is reported through whichever
			// service currently authorises the run.
			var firstResult = _first.IsRunAuthorised(scope);
			if (firstResult.IsValid)
			{
				_first.ReportRun(scope);
				return;
			}

			var secondResult = Second.IsRunAuthorised(scope);
			if (secondResult.IsValid)
			{
				Second.ReportRun(scope);
				return;
			}

			throw new InvalidLicenceException(
				"Reporting of application run failed for both the run token and the refresh token." + Environment.NewLine +
				"Original token error: " + String.Join(",", firstResult.ValidationMessages) + Environment.NewLine +
				"Fallback token error: " + String.Join(",", secondResult.ValidationMessages));
		}
	}
}
