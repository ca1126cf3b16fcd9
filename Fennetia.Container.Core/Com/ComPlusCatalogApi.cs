/*
 * Works with the COM+ admin catalog. A private helper creates a catalog object and loads its
 * Applications collection. The public methods use that collection to find or delete an application
 * by GUID. Extension methods then walk down from applications to components, interfaces and
 * methods, fetching and populating each child collection for a parent key before searching it.
 * Removals and property writes stay pending in a collection until SaveChanges is called on it.
 */
using System;
using System.Linq;
using System.Text;
using COMAdmin;

namespace Fennetia.Container.Core.Com
{
    internal static class ComPlusCatalogApi
    {
        /// <summary>
        /// The key is compared against the GUID in its braced "B" form, ignoring case, so an
        /// uppercase catalog key still matches. Returns null when no application matches.
        /// </summary>
        public static COMAdminCatalogObject FindApp(Guid appId)
        {
            return ComPlusApps()
                .Cast<COMAdminCatalogObject>()
                .FirstOrDefault(app => string.Equals(app.Key, appId.ToString("B"), StringComparison.OrdinalIgnoreCase));
        }

        public static void DeleteApp(Guid appId)
        {
            var apps = ComPlusApps();
            // This counts the position of the current item, because Remove takes a position, not a
            // key.
            var index = 0;

            foreach (COMAdminCatalogObject app in apps)
            {
                if (string.Equals(app.Key, appId.ToString("B"), StringComparison.OrdinalIgnoreCase))
                {
                    // Some COM+ Apps are marked as not deleteable
                    app["Deleteable"] = true;
                    // The Deleteable flag is saved before Remove, so the catalog no longer treats
                    // this application as undeletable when it is removed.
                    apps.SaveChanges();
                    apps.Remove(index);
                    break;
                }
                index++;
            }

            // Commits the removal. When no key matches, nothing is pending and the loop simply
            // ends.
            apps.SaveChanges();
        }

        /// <summary>
        /// Each call creates a fresh catalog instance from its CLSID and populates a new
        /// Applications collection. Results therefore reflect the catalog at that moment, and no
        /// state is shared between calls.
        /// </summary>
        private static COMAdminCatalogCollection ComPlusApps()
        {
            var catalog = (COMAdminCatalog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("F618C514-DFB8-11D1-A2CF-00805FC79235")));
            COMAdminCatalogCollection apps = (COMAdminCatalogCollection)catalog.GetCollection("Applications");
            apps.Populate();
            return apps;
        }

        /// <summary>
        /// Populate loads the collection returned by GetCollection before it is read. Interfaces
        /// and Methods follow the same pattern.
        /// </summary>
        public static COMAdminCatalogCollection Components(this COMAdminCatalogCollection apps, string appKey)
        {
            COMAdminCatalogCollection components = (COMAdminCatalogCollection)apps.GetCollection("Components", appKey);
            components.Populate();
            return components;
        }

        /// <summary>
        /// Linear, case-insensitive search by key that returns null when absent. The caller must
        /// pass the key in the form the catalog stores.
        /// </summary>
        public static COMAdminCatalogObject Component(this COMAdminCatalogCollection components, string componentKey)
        {
            return components
                .Cast<COMAdminCatalogObject>()
                .FirstOrDefault(component => string.Equals(component.Key, componentKey, StringComparison.OrdinalIgnoreCase));
        }

        public static COMAdminCatalogCollection Interfaces(this COMAdminCatalogCollection components, string componentKey)
        {
            COMAdminCatalogCollection interfaces = (COMAdminCatalogCollection)components.GetCollection("InterfacesForComponent", componentKey);
            interfaces.Populate();
            return interfaces;
        }

        public static COMAdminCatalogObject Interface(this COMAdminCatalogCollection interfaces, string interfaceId)
        {
            return interfaces
                .Cast<COMAdminCatalogObject>()
                .FirstOrDefault(@interface => string.Equals(@interface.Key, interfaceId,
                    StringComparison.OrdinalIgnoreCase));
        }

        public static COMAdminCatalogCollection Methods(this COMAdminCatalogCollection interfaces, string interfaceId)
        {
            COMAdminCatalogCollection methods = (COMAdminCatalogCollection)interfaces.GetCollection("MethodsForInterface", interfaceId);
            methods.Populate();
            return methods;
        }

        /// <summary>
        /// Unlike the other lookups, method keys are compared with == against an int rather than as
        /// strings. Returns null when none matches.
        /// </summary>
        public static COMAdminCatalogObject Method(this COMAdminCatalogCollection methods, int methodId)
        {
            foreach (COMAdminCatalogObject method in methods)
            {
                if (method.Key == methodId)
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one line per ErrorInfo entry, such as "Error code = ..., MajorRef=...,
        /// MinorRef=..., Name=...". Returns an empty string when the collection has no entries.
        /// </summary>
        public static string Errors(this COMAdminCatalog catalog)
        {
            var b = new StringBuilder();
            COMAdminCatalogCollection errors = (COMAdminCatalogCollection)catalog.GetCollection("ErrorInfo");
            errors.Populate();

            foreach (COMAdminCatalogObject error in errors)
            {
                b.AppendLine(string.Format("Error code = {0}, MajorRef={1}, MinorRef={2}, Name={3}", error["ErrorCode"],
                    error["MajorRef"], error["MinorRef"], error["Name"]));
            }
            return b.ToString();
        }

        /// <summary>
        /// Uses the same position-based removal as DeleteApp, but without setting Deleteable.
        /// SaveChanges runs even when no component matched.
        /// </summary>
        public static void RemoveComponent(this COMAdminCatalogCollection components, Guid componentId)
        {
            var index = 0;

            foreach (COMAdminCatalogObject component in components)
            {
                if (string.Equals(component.Key, componentId.ToString("B"), StringComparison.OrdinalIgnoreCase))
                {
                    components.Remove(index);
                    break;
                }
                index++;
            }
            components.SaveChanges();
        }

        /// <summary>
        /// Applies the pairs in order. A failing key stops the loop, leaving earlier values set on
        /// the object but unsaved.
        /// </summary>
        public static void SetProperties(this COMAdminCatalogObject target, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> sourceProperties)
        {
            foreach (var property in sourceProperties)
            {
                target.SetProperty(property.Key, property.Value);
            }
        }

        private static void SetProperty(this COMAdminCatalogObject target, string key, object value)
        {
            try
            {
                target[key] = value;
            }
            catch (ArgumentException argE)
            {
                // Rethrows with the object's Name, the key and the value in the message, keeping
                // the original exception as the inner one.
                throw new ArgumentException(string.Format("Can't set property {0}.{1} to value {2}", (string)target.Name, key, value), argE);
            }
        }
    }
}
