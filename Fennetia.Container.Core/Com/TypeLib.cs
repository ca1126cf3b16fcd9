/*
 * Pairs a type library GUID with a file path that stays unexpanded until FilePath is given an
 * expander to resolve container variables.
 */
using Fennetia.Container.Core.ContainerVariables;
using System;

namespace Fennetia.Container.Core.Com
{
    internal sealed class TypeLib
    {
        private readonly string _filePath;

        public TypeLib(Guid id, string filePath)
        {
            Id = id;
            _filePath = filePath;
        }

        public Guid Id { get; }

        public string FilePath(IVariableExpander expander)
        {
            return expander.Expand(_filePath);
        }
    }
}
