using System.Collections.Generic;

namespace Fennetia.Container.Core.Com
{
    /// <summary>
    /// Visits a ComKey tree: PreVisit before a key's children, PostVisit after them.
    /// </summary>
    internal interface IComKeyVisitor
    {
        void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values);
        void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values);
    }

    /// <summary>
    /// A visitor that builds a new key from the keys it visits.
    /// </summary>
    internal interface IComKeyTransformation : IComKeyVisitor
    {
        ComKey Key();
    }
}
