/*
 * Exposes a component's version as a string for callers.
 */
namespace Fennetia.Container.Core
{
    public interface IVersionedComponent
    {
        string Version { get; }
    }
}
