/*
 * Lets a package file also be read as a usage token file. The token path is the wrapped file's
 * FilePath, taken once at construction, while every IPackageFile member forwards to the wrapped
 * object. ChangeFolder and MoveTo return the wrapped object's result, not a new adapter, so this
 * instance keeps reading from the original path.
 */
namespace Fennetia.Container.Core.UsageReporting
{
  public class UsageTokenPackageFile : UsageTokenFile, IPackageFile
  {
    private readonly IPackageFile _packageFileImplementation;

    /// <summary>
    /// A null wrapper throws NullReferenceException here, before the field is assigned.
    /// </summary>
    public UsageTokenPackageFile(IPackageFile packageFileImplementation) : base(packageFileImplementation.FilePath())
    {
      _packageFileImplementation = packageFileImplementation;
    }

    public IPackageFile ChangeFolder(string outputDirectory)
    {
      return _packageFileImplementation.ChangeFolder(outputDirectory);
    }

    public void CopyTo(string destinationFolder)
    {
      _packageFileImplementation.CopyTo(destinationFolder);
    }

    public void Delete()
    {
      _packageFileImplementation.Delete();
    }

    public void DeleteOnReboot()
    {
      _packageFileImplementation.DeleteOnReboot();
    }

    public IPackageFile MoveTo(string destinationFolder)
    {
      return _packageFileImplementation.MoveTo(destinationFolder);
    }

    public string FileName()
    {
      return _packageFileImplementation.FileName();
    }

    public string FilePath()
    {
      return _packageFileImplementation.FilePath();
    }

    public string Checksum => _packageFileImplementation.Checksum;
  }
}
