/*
 * Collects the catalog properties for a COM+ interface and its methods, then writes them into the
 * COM+ catalog in SetProperties. SetProperties looks up its interface under the given class id,
 * sets and saves the interface properties, then opens that interface's methods collection, sets
 * each method's properties and saves once at the end. A missing interface or method throws
 * ComPlusException. Both ComPlusInterface and ComPlusMethod compare equal by Id alone.
 */
using System;
using System.Collections.Generic;

namespace Fennetia.Container.Core.Com
{
    /// <summary>
    /// An interface of a COM+ component, with the catalog properties to set on it and on its
    /// methods. Identity is the interface id.
    /// </summary>
    internal class ComPlusInterface
    {
        /// <summary>
        /// Holds the methods whose properties SetProperties writes after the interface's own
        /// properties are saved.
        /// </summary>
        private readonly HashMap<ComPlusMethod> _methods = new HashMap<ComPlusMethod>();

        /// <summary>
        /// Property name to value pairs passed as they stand to the catalog interface; nothing in
        /// this class fills it, so callers add entries before SetProperties.
        /// </summary>
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public ComPlusInterface(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public void Add(ComPlusMethod method) => _methods.Add(method);

        public void SetProperties(COMAdmin.COMAdminCatalogCollection components, string classId)
        {
            // The "B" format gives the braced, hyphenated form of the GUID, which is the key used
            // for the catalog lookups below.
            var interfaceId = Id.ToString("B");
            var interfaces = components.Interfaces(classId);
            var catalogInterface = interfaces.Interface(interfaceId);
            if (catalogInterface == null)
            {
                throw new ComPlusException($"Interface {interfaceId} of COM+ component {classId} could not be found.");
            }

            catalogInterface.SetProperties(Properties);
            // Interface properties are saved before the methods are touched, so a later missing
            // method leaves these changes already saved.
            interfaces.SaveChanges();

            var methods = interfaces.Methods(interfaceId);
            foreach (var method in _methods)
            {
                method.SetProperties(methods);
            }
            // Saved once after the loop; if any method lookup throws, this line is not reached.
            methods.SaveChanges();
        }

        /// <summary>
        /// Only the interface id counts; name and properties are ignored, and null or another type
        /// gives false.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as ComPlusInterface)?.Id);

        public override int GetHashCode() => Id.GetHashCode();
    }

    internal class ComPlusMethod
    {
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public ComPlusMethod(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        public void SetProperties(COMAdmin.COMAdminCatalogCollection methods)
        {
            // The catalog method is found by its numeric id; Name only appears in the error
            // message.
            var catalogMethod = methods.Method(Id);
            if (catalogMethod == null)
            {
                throw new ComPlusException($"Method {Id} ({Name}) could not be found.");
            }

            catalogMethod.SetProperties(Properties);
        }

        /// <summary>
        /// As for interfaces, equality is by Id alone, so two entries with the same id and
        /// different names are equal.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as ComPlusMethod)?.Id);

        public override int GetHashCode() => Id.GetHashCode();
    }

    [Serializable]
    public class ComPlusException : Exception
    {
        public ComPlusException(string message) : base(message)
        {
        }

        public ComPlusException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The sample component inherits the app's sandbox in the native view and not in the 32-bit
    /// one, so each mode is given as the bitness the component is registered for.
    /// </summary>
    internal static class SandboxingModes
    {
        public const int SandboxingModes_Inherit = ComPlusComponent.X64Bitness;
        public const int SandboxingModes_NotInherit = ComPlusComponent.X86Bitness;
    }
}
