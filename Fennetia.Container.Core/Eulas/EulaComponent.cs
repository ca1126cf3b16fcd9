namespace Fennetia.Container.Core.Eulas
{
    /// <summary>
    /// The package's licence agreement. Nothing in the package format here says what it does, so
    /// every phase is the base class's.
    /// </summary>
    public class EulaComponent : PackageComponent
    {
    }
}
