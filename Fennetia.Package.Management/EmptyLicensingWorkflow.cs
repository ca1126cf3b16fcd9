/*
 * Null-object licensing workflow whose Execute and Register do nothing at all.
 */
using Fclp;

namespace Fennetia.Package.Management
{
    public class EmptyLicensingWorkflow : ILicensingWorkflow
    {
        public void Execute() { }

        public void Register(IFluentCommandLineParser commandLineParser)
        { }
    }
}
