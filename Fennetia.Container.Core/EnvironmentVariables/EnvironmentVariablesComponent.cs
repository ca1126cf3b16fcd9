namespace Fennetia.Container.Core.EnvironmentVariables
{
    /// <summary>
    /// The package's environment variables. Nothing in the package format here says what it does,
    /// so every phase is the base class's.
    /// </summary>
    public class EnvironmentVariablesComponent : PackageComponent
    {
    }
}
