/*
 * Throws InvalidLicenceException unless the licence matches the given machine hash. The hash comes
 * from the caller and is passed unchanged to ILicence.IsForMachine.
 */
using Fennetia.Container.Core.Crypto;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    public class AssertTokenForMachine
    {
        private readonly string _machineHash;
        private readonly ILicence _licence;

        public AssertTokenForMachine(string machineHash, ILicence licence)
        {
            _machineHash = machineHash;
            _licence = licence;
        }

        public void Execute()
        {
            if (!_licence.IsForMachine(_machineHash))
            {
                throw new InvalidLicenceException("The provided licence is not valid for this machine.");
            }
        }
    }
}
