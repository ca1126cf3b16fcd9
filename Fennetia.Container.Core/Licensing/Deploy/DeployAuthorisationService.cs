/*
 * Decides whether a package may be deployed on this machine and records deployments, using a
 * licence fetched once from the retrieval service. IsDeployAuthorised runs the validation steps in
 * sequence and turns the first InvalidLicenceException into a failed result. ReportDeployment
 * writes usage to whichever store the factory supplied.
 */
using Fennetia.Container.Core.Crypto;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing.Deploy
{
    public class DeployAuthorisationService : IDeployAuthorisationService
    {
        private readonly ILicenceRetrievalService _licenceRetrievalService;
        private readonly PackageId _packageId;
        private readonly PackageHashFunc _hashFunc;
        private readonly ILicenseUsageStore _licensingUsageStore;

        /// <summary>
        /// Cached licence, filled on the first call to Licence and reused afterwards. The scope
        /// passed on that first call therefore decides the licence that every later call,
        /// ReportDeployment included, sees.
        /// </summary>
        private ILicence _licence;

        public DeployAuthorisationService(ILicenceRetrievalService licenceRetrievalService,  PackageId packageId, PackageHashFunc hashFunc, ILicenseUsageStore licensingUsageStore)
        {
            _licenceRetrievalService = licenceRetrievalService;
            _packageId = packageId;
            _hashFunc = hashFunc;
            _licensingUsageStore = licensingUsageStore;
        }

        public ValidationResult IsDeployAuthorised(DeploymentScope deployType)
        {
            try
            {
                // The steps run in order and stop at the first InvalidLicenceException, whose
                // message becomes the failure. Exceptions of any other type are not caught here.
                var licence = Licence(deployType);
                new ValidationSteps.AssertNotExpired(licence).Execute();
                new ValidationSteps.AssertTokenForPackage(_hashFunc(), _packageId, licence).Execute();
                new ValidationSteps.AssertTokenForMachine(CryptoFactory.Crypto().Sha256(Sid.System.MachineSid), licence).Execute();
                new ValidationSteps.AssertCanDeploy(licence).Execute();
            }
            catch (InvalidLicenceException ex)
            {
                return ValidationResult.Failure(ex.Message, ExitCode.InvalidLicence);
            }

            return ValidationResult.Success;
        }

        public void ReportDeployment(DeploymentScope scope)
        {
            // This call is not inside a try block, so a retrieval failure here reaches the caller.
            Licence(scope).RecordUsage(_licensingUsageStore, scope);
        }

        private ILicence Licence(DeploymentScope deployType)
        {
            var licence = _licence ?? (_licence = _licenceRetrievalService.Licence(deployType));
            return licence;
        }
    }
}
