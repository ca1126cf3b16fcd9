/*
 * Keeps a set of items in a dictionary that maps each item to itself. Find can therefore return
 * the stored instance equal to a given one, or default(T) when none is stored.
 */
using System.Collections;
using System.Collections.Generic;
using Fclp.Internals.Extensions;
using JetBrains.Annotations;

namespace Fennetia.Container.Core
{
    [PublicAPI]
    public class HashMap<T> : IEnumerable<T>
    {
        private readonly Dictionary<T, T> _hash = new Dictionary<T, T>();

        public void Add(T item)
        {
            // Dictionary.Add throws on a duplicate. AddRange therefore stops at the first
            // duplicate, and the items added before it are kept.
            _hash.Add(item, item);
        }

        public bool Contains(T item)
        {
            return _hash.ContainsKey(item);
        }

        public T Find(T item)
        {
            T result;
            _hash.TryGetValue(item, out result);
            return result;
        }

        public bool Remove(T item)
        {
            return _hash.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _hash.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _hash.Keys.GetEnumerator();
        }

        public void AddRange(IEnumerable<T> items)
        {
            items.ForEach(Add);
        }
    }
}
