/*
 * Decides whether a package may run for the current machine and user, and records runs.
 * IsRunAuthorised checks expiry, package hash, machine, user and run permission in turn. Only
 * after all of them pass does it save the token in the LicenseService's run token store; the first
 * InvalidLicenceException becomes a failed result.
 */
using Fennetia.Container.Core.Crypto;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Run
{
	public class RunAuthorisationService : IRunAuthorisationService
	{
		private readonly ILicenceRetrievalService _licenceRetrievalService;
		private readonly PackageId _packageId;
		private readonly PackageHashFunc _hashFunc;
		private readonly ILicenseUsageStore _licensingUsageStore;
		private readonly LicenseService _service;

		/// <summary>
		/// Fetched on first use and then reused, so the scope of the first call decides the licence
		/// for every later call, ReportRun included.
		/// </summary>
		private ILicence _licence;

		public RunAuthorisationService(
			ILicenceRetrievalService licenceRetrievalService, PackageId packageId, PackageHashFunc hashFunc,
			ILicenseUsageStore licensingUsageStore, LicenseService service)
		{
			_licenceRetrievalService = licenceRetrievalService;
			_packageId = packageId;
			_hashFunc = hashFunc;
			_licensingUsageStore = licensingUsageStore;
			_service = service;
		}


		public void ReportRun(DeploymentScope scope)
		{
			// This call is not guarded, so a retrieval failure propagates to the caller.
			Licence(scope).RecordUsage(_licensingUsageStore, scope);
		}

		public ValidationResult IsRunAuthorised(DeploymentScope scope)
		{
			try
			{
				var licence = Licence(scope);
				new ValidationSteps.AssertNotExpired(licence).Execute();
				new ValidationSteps.AssertTokenForPackage(_hashFunc(), _packageId, licence).Execute();
				new ValidationSteps.AssertTokenForMachine(CryptoFactory.Crypto().Sha256(Sid.System.MachineSid), licence).Execute();
				// The user SID is hashed with SHA-256 in the same way as the machine SID before it
				// is compared against the licence.
				new ValidationSteps.AssertTokenForUser(CryptoFactory.Crypto().Sha256(Sid.System.UserSid), licence).Execute();
				new ValidationSteps.AssertCanRun(licence).Execute();
				new ValidationSteps.StoreRunToken(licence, _service.RunTokenStore, _packageId).Execute();
			}
			catch (InvalidLicenceException ex)
			{
				return ValidationResult.Failure(ex.Message, ExitCode.InvalidLicence);
			}
			return ValidationResult.Success;
		}


		private ILicence Licence(DeploymentScope deployType)
		{
			return _licence ?? (_licence = _licenceRetrievalService.Licence(deployType));
		}
	}
}
