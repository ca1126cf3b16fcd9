/*
 * Implements IPathTransform by returning path.PathWithPrefix applied with the prefix path given at
 * construction.
 */
namespace Fennetia.Container.Core.Registry
{
    internal class PathTransformPrefix : IPathTransform
    {
        private readonly Path _prefixPath;

        public PathTransformPrefix(Path prefixPath)
        {
            _prefixPath = prefixPath;
        }

        public Path Transform(Path path)
        {
            return path.PathWithPrefix(_prefixPath);
        }
    }
}
