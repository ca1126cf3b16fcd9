// Stand-in for the Windows COM+ catalog interop (COMAdmin). COM+ is part of Windows; here the
// catalog keeps its applications, components, interfaces and methods in memory for the life of
// the process, so the container library's COM+ code can run. Each collection works on a copy that
// Populate loads and SaveChanges writes back, as the catalog's collections do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace COMAdmin
{
    public class COMAdminCatalog
    {
        internal static readonly Dictionary<string, List<COMAdminCatalogObject>> Store = new Dictionary<string, List<COMAdminCatalogObject>>();

        public object GetCollection(string name)
        {
            return new COMAdminCatalogCollection(name, string.Empty);
        }

        public void ImportComponent(string appKey, string clsid)
        {
            AddComponent(appKey, clsid);
        }

        /// <summary>
        /// fileNames is ignored, and each CLSID is stored as a component whose ID and name are both
        /// that CLSID, whereas COM+ registers the components it finds in the files.
        /// </summary>
        public void InstallMultipleComponents(string appKey, ref Array fileNames, ref Array clsids)
        {
            foreach (var clsid in clsids)
            {
                AddComponent(appKey, (string)clsid);
            }
        }

        public void InstallMultipleEventClasses(string appKey, ref Array fileNames, ref Array clsids)
        {
            InstallMultipleComponents(appKey, ref fileNames, ref clsids);
        }

        private static void AddComponent(string appKey, string clsid)
        {
            var components = new COMAdminCatalogCollection("Components", appKey);
            components.Populate();
            var component = (COMAdminCatalogObject)components.Add();
            component["ID"] = clsid;
            component["Name"] = clsid;
            components.SaveChanges();
        }
    }

    public class COMAdminCatalogCollection : IEnumerable
    {
        private readonly string _storeKey;
        private List<COMAdminCatalogObject> _items = new List<COMAdminCatalogObject>();

        internal COMAdminCatalogCollection(string name, string parentKey)
        {
            _storeKey = name + "|" + parentKey;
        }

        public void Populate()
        {
            lock (COMAdminCatalog.Store)
            {
                COMAdminCatalog.Store.TryGetValue(_storeKey, out var saved);
                _items = (saved ?? new List<COMAdminCatalogObject>()).Select(o => o.Copy()).ToList();
            }
        }

        public object Add()
        {
            var item = new COMAdminCatalogObject();
            _items.Add(item);
            return item;
        }

        public void Remove(int index)
        {
            _items.RemoveAt(index);
        }

        public int SaveChanges()
        {
            lock (COMAdminCatalog.Store)
            {
                COMAdminCatalog.Store[_storeKey] = _items.Select(o => o.Copy()).ToList();
            }
            // Returns how many items the collection holds, whereas the COM+ catalog returns how
            // many objects were changed.
            return _items.Count;
        }

        /// <summary>
        /// The collection related to the item with the given key, e.g. the "Components" of an
        /// application.
        /// </summary>
        public object GetCollection(string name, object key)
        {
            return new COMAdminCatalogCollection(name, Convert.ToString(key));
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class COMAdminCatalogObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get
            {
                _properties.TryGetValue(propertyName, out var value);
                return value;
            }
            set { _properties[propertyName] = value; }
        }

        public dynamic Key => this["ID"];

        public dynamic Name => this["Name"];

        internal COMAdminCatalogObject Copy()
        {
            var copy = new COMAdminCatalogObject();
            foreach (var property in _properties)
            {
                copy._properties[property.Key] = property.Value;
            }
            return copy;
        }
    }
}
