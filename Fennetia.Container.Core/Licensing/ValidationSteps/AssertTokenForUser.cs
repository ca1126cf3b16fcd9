/*
 * Throws InvalidLicenceException unless ILicence.IsForUser accepts the caller-supplied user hash;
 * a normal return means the licence matches this user.
 */
using Fennetia.Container.Core.Crypto;

namespace Fennetia.Container.Core.Licensing.ValidationSteps
{
    public class AssertTokenForUser
    {
        private readonly string _userHash;
        private readonly ILicence _licence;

        public AssertTokenForUser(string userHash, ILicence licence)
        {
            _userHash = userHash;
            _licence = licence;
        }

        public void Execute()
        {
            if (!_licence.IsForUser(_userHash))
            {
                throw new InvalidLicenceException("The provided licence is not valid for this user");
            }

        }
    }
}
