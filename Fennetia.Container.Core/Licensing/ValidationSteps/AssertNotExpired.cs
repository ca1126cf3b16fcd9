/*
 * Throws InvalidLicenceException when the licence reports itself expired. How expiry is decided
 * belongs to ILicence.IsExpired.
 */
using Fennetia.Container.Core.Crypto;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    public class AssertNotExpired
    { 
        private readonly ILicence _licence;

        public AssertNotExpired(ILicence licence)
        {
            _licence = licence;
        }

        public void Execute()
        {
            if (_licence.IsExpired())
            {
                throw new InvalidLicenceException("The provided licence has expired.");
            }
        }
    }
}
