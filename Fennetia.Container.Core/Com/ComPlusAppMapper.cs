/*
 * Builds the ComPlusApp object tree from a deserialized DTO tree: app, then components with their
 * type libraries and interfaces, then the methods of each interface. Missing ids or names throw
 * InvalidConfigurationFileException, and the message names the source file given to the
 * constructor. Property values are converted to bool, int or string according to their declared
 * type before they are stored in each object's Properties dictionary.
 */
using System;
using System.Collections.Generic;
using Fennetia.Container.Core.Com.SerializationObjects;
using Fennetia.Container.Core.Exceptions;
using Fclp.Internals.Extensions;

namespace Fennetia.Container.Core.Com
{
    class ComPlusAppMapper
    {
        private readonly string _sourceFile;

        public ComPlusAppMapper(string sourceFile)
        {
            _sourceFile = sourceFile;
        }

        /// <summary>
        /// Guid.Parse throws FormatException for an id that is non-empty but not a GUID. The
        /// component sequence is lazy and is only walked by ForEach, which adds each component as
        /// it is built.
        /// </summary>
        public ComPlusApp ComPlusApp(ComPlusAppDto appDto)
        {
            EnsureNotNullOrEmpty(appDto.Id, "ComPlusApp id is either missing or empty.");
            EnsureNotNullOrEmpty(appDto.Name, "ComPlusApp name is either missing or empty.");
            var app = new ComPlusApp(Guid.Parse(appDto.Id), appDto.Name);
            CopyProperties(appDto.Properties, app.Properties);
            Components(appDto).ForEach(app.Add);
            return app;
        }

        /// <summary>
        /// A null Components array yields no components instead of throwing. Each component gets
        /// its interfaces attached before it is yielded.
        /// </summary>
        private IEnumerable<ComPlusComponent> Components(ComPlusAppDto appDto)
        {
            if (appDto.Components == null)
                yield break;
            foreach (var compDto in appDto.Components)
            {
                var comp = ComPlusComponent(compDto);
                Interfaces(compDto).ForEach(comp.Add);
                yield return comp;
            }
        }

        /// <summary>
        /// Like Components, a null Interfaces array yields nothing, and each interface receives its
        /// methods before it is yielded.
        /// </summary>
        private IEnumerable<ComPlusInterface> Interfaces(ComPlusComponentDto comp)
        {
            if (comp.Interfaces == null)
                yield break;
            foreach (var i in comp.Interfaces)
            {
                var interf = ComPlusInterface(i);
                Methods(i).ForEach(interf.Add);
                yield return interf;
            }
        }

        private IEnumerable<ComPlusMethod> Methods(ComPlusInterfaceDto i)
        {
            if (i.Methods == null)
                yield break;
            foreach (var m in i.Methods)
                yield return ComPlusMethod(m);
        }

        private ComPlusComponent ComPlusComponent(ComPlusComponentDto compDto)
        {
            EnsureNotNullOrEmpty(compDto.Id, "Component's id is either missing or empty.");
            EnsureNotNullOrEmpty(compDto.Name, "Component's name is either missing or empty.");
            var comp = new ComPlusComponent(Guid.Parse(compDto.Id), compDto.Name);
            CopyProperties(compDto.Properties, comp.Properties);
            if (compDto.TypeLibs != null)
                foreach (var t in compDto.TypeLibs)
                {
                    var typeLib = TypeLib(comp, t);
                    comp.Add(typeLib);
                }
            return comp;
        }

        /// <summary>
        /// FilePath is checked before Id, so a type library missing both reports the FilePath
        /// message. The messages name the owning component.
        /// </summary>
        private TypeLib TypeLib(ComPlusComponent component, TypeLibDto dto)
        {
            EnsureNotNullOrEmpty(dto.FilePath, $"Component {component.ClassId} has empty TypeLib.FilePath element.");
            EnsureNotNullOrEmpty(dto.Id, $"Component {component.ClassId} has empty TypeLib.Id element.");
            return new TypeLib(Guid.Parse(dto.Id), dto.FilePath);
        }

        private ComPlusInterface ComPlusInterface(ComPlusInterfaceDto interfaceDto)
        {
            EnsureNotNullOrEmpty(interfaceDto.Id, "Interface's id is either missing or empty.");
            EnsureNotNullOrEmpty(interfaceDto.Name, "Interface's name is either missing or empty.");
            var interf = new ComPlusInterface(Guid.Parse(interfaceDto.Id), interfaceDto.Name);
            CopyProperties(interfaceDto.Properties, interf.Properties);
            return interf;
        }

        private ComPlusMethod ComPlusMethod(ComPlusMethodDto methodDto)
        {
            // A method id is a nullable value rather than a string, so it gets its own presence
            // check in place of EnsureNotNullOrEmpty.
            if (!methodDto.Id.HasValue)
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _sourceFile, "Method's Id is either missing or empty.");
            EnsureNotNullOrEmpty(methodDto.Name, "Method's name is either missing or empty.");
            var method = new ComPlusMethod(methodDto.Id.Value, methodDto.Name);
            CopyProperties(methodDto.Properties, method.Properties);
            return method;
        }

        private void EnsureNotNullOrEmpty(string variable, string msg)
        {
            if (String.IsNullOrEmpty(variable))
                throw new InvalidConfigurationFileException(ConfigurationType.ComDeployment, _sourceFile, msg);
        }

        /// <summary>
        /// A null source leaves the destination unchanged. A property name that repeats throws
        /// ArgumentException from Dictionary.Add, and a null name throws ArgumentNullException.
        /// </summary>
        private void CopyProperties(PropertyDto[] source, Dictionary<string, object> destination)
        {
            if (source == null)
                return;
            foreach (var p in source)
            {
                var value = PropertyValue(p.Name, p.Value);
                destination.Add(p.Name, value);
            }
        }
        /// <summary>
        /// A null value DTO stores null under the property name. The Integer type returns a boxed
        /// int, which is what ComPlusApp's IsServerApplication cast expects. A type outside the
        /// three cases throws NotSupportedException.
        /// </summary>
        private object PropertyValue(string name, PropertyValueDto propertyValue)
        {
            if (propertyValue == null)
                return null;

            switch (propertyValue.Type)
            {
                case PropertyValueType.Boolean:
                    return Convert.ToBoolean(propertyValue.Value);
                case PropertyValueType.Integer:
                    return Convert.ToInt32(propertyValue.Value);
                case PropertyValueType.String:
                    return propertyValue.Value;
            }
            throw new NotSupportedException($"Can to deserialize the COMPlus property {name}");
        }
    }
}
