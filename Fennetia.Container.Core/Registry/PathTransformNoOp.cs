/*
 * Supplies an IPathTransform that returns every path unchanged, with one shared instance.
 */
namespace Fennetia.Container.Core.Registry
{
    internal class PathTransformNoOp : IPathTransform
    {
        public static PathTransformNoOp Default { get; } = new PathTransformNoOp();

        public Path Transform(Path path)
        {
            return path;
        }
    }
}
