namespace Fennetia.Container.Core.AddRemoveProgram
{
    /// <summary>
    /// The package's entry in the list of installed programs. Nothing in the package format here
    /// says what it does, so every phase is the base class's.
    /// </summary>
    public class AddRemoveProgramEntryComponent : PackageComponent
    {
    }
}
