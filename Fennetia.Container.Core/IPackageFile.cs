namespace Fennetia.Container.Core
{
    /// <summary>
    /// A file of a package, or of a deployed package, that a target can copy, move or delete.
    /// </summary>
    public interface IPackageFile
    {
        string Checksum { get; }
        IPackageFile ChangeFolder(string outputDirectory);
        void CopyTo(string destinationFolder);
        void Delete();
        void DeleteOnReboot();
        IPackageFile MoveTo(string destinationFolder);
        string FileName();
        string FilePath();
    }
}
