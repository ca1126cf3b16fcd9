/*
 * Step that asks the licence to save itself into the run token store under the given package id.
 * The storing logic lives in ILicence.Store, not here.
 */
using Fennetia.Container.Core.Licensing.Run;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    public class StoreRunToken
    {
        private readonly ILicence _licence;
        private readonly RunTokenStore _runTokenStore;
        private readonly PackageId _packageId;

        public StoreRunToken(ILicence licence, RunTokenStore runTokenStore, PackageId packageId) 
        {
            _licence = licence;
            _runTokenStore = runTokenStore;
            _packageId = packageId;
        }

        public void Execute()
        {
            _licence.Store(_runTokenStore, _packageId);
        }
    }
}
