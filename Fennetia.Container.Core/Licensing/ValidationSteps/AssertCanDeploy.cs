/*
 * Throws InvalidLicenceException when the licence does not permit deployment. It returns nothing,
 * so returning without an exception means the check passed.
 */
using Fennetia.Container.Core.Crypto;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    internal class AssertCanDeploy
    {
        private readonly ILicence _licence;

        public AssertCanDeploy(ILicence licence)
        {
            _licence = licence;
        }

        public void Execute()
        {
            if (!_licence.CanDeploy())
            {
                throw new InvalidLicenceException("The provided licence does not allow deployment.");
            }
        }
    }
}
