/*
 * A workflow that registers its options with a command-line parser and can be executed.
 */
namespace Fennetia.Package.Management
{
    using Fclp;

    public interface ILicensingWorkflow
    {
        void Execute();
        void Register(IFluentCommandLineParser commandLineParser);
    }
}
