namespace Fennetia.Container.Core.Registry
{
    /// <summary>
    /// Maps the path a registry entry names to the path it is written to.
    /// </summary>
    internal interface IPathTransform
    {
        Path Transform(Path path);
    }
}
