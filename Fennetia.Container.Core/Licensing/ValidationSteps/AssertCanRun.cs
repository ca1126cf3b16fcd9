/*
 * Throws InvalidLicenceException unless the licence permits running; a normal return means the
 * check passed.
 */
namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    internal class AssertCanRun
    {
        private readonly ILicence _licence;

        public AssertCanRun(ILicence licence)
        {
            _licence = licence;
        }

        public void Execute()
        {
            if (!_licence.CanRun())
            {
                throw new InvalidLicenceException("The provided licence does not allow running");
            }
        }
    }
}
