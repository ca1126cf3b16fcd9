/*
 * Checks that the licence names this package and then this package version, throwing
 * InvalidLicenceException with a distinct message for each.
 */
using Fennetia.Container.Core.Crypto;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    public class AssertTokenForPackage
    {
        private readonly string _packageHash;
        private readonly string _packageId;
        private readonly ILicence _licence;

        public AssertTokenForPackage(string packageHash, string packageId, ILicence licence)
        {
            _packageHash = packageHash;
            _packageId = packageId;
            _licence = licence;
        }

        public void Execute()
        {
            if (!_licence.IsForContainer(_packageId))
            {
                throw new InvalidLicenceException("The provided licence is not valid for this package.");
            }
           
            // Runs only after the id matches, so a licence for another package always reports the
            // id message, even if the hash also differs.
            if (!_licence.IsForContainerVersion(_packageHash))
            {
                throw new InvalidLicenceException("The provided licence is for a different version of this package or the packages configuration has been modified.");
            }
        }
    }
}
