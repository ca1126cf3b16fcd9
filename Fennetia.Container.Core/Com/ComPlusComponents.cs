/*
 * Groups the components of one COM+ application. It decides whether a class registration belongs
 * to one of them by matching class id and expanded DLL path. Validation, catalog installation and
 * registry-key deletion are forwarded to each component, and the ValidationResults are combined.
 * The set's bitness is taken from its first component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;
using Fclp.Internals.Extensions;

namespace Fennetia.Container.Core.Com
{
    internal sealed class ComPlusComponents : IEnumerable<ComPlusComponent>
    {
        private readonly HashMap<ComPlusComponent> _components = new HashMap<ComPlusComponent>();
        /// <summary>
        /// Assigned only while AddToApp runs, so that the finally block can remove it.
        /// </summary>
        private SampleComPlusComponent _sampleComponent;

        public void Add(ComPlusComponent component) => _components.Add(component);

        /// <summary>
        /// First() throws on an empty set. Validate(app, e) rejects an empty set up front.
        /// </summary>
        public bool Are64Bit => _components.First().Is64Bit;
        public bool Are32Bit => _components.First().Is32Bit;

        public IEnumerator<ComPlusComponent> GetEnumerator() => _components.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Probes with an empty name, which works because equality uses only the class id. Returns
        /// true only when a component is found and its expanded DLL path equals the expanded
        /// InprocServer32 value, ignoring case.
        /// </summary>
        public bool HasReferences(ClassRegistration registration, IVariableExpander e)
        {
            var component = _components.Find(new ComPlusComponent(registration.Clsid, ""));
            return component != null &&
                   string.Equals(component.DllPath(e), e.Expand(registration.InprocServer32),
                       StringComparison.OrdinalIgnoreCase);
        }

        public void AddToApp(COMAdmin.COMAdminCatalogCollection apps, string appKey, IVariableExpander e)
        {
            // Reset first, so that if Create throws, the finally block does not uninstall a sample
            // left over from an earlier call.
            _sampleComponent = null;
            try
            {
                // The sample is created with the set's bitness and installed before any real
                // component. The finally block uninstalls it even when a component fails to
                // install.
                _sampleComponent = SampleComPlusComponent.Create(Are64Bit);
                _sampleComponent.Install(apps, appKey, e);
                foreach (var component in _components)
                {
                    component.AddToApp(apps, appKey, e);
                }
            }
            finally
            {
                _sampleComponent?.Uninstall(apps, appKey, e);
            }
        }

        public void Validate(ComPlusApp app, IVariableExpander e)
        {
            if (!_components.Any())
            {
                throw new ComPlusException($"ComPlusApp {app.Name}'s components are missing.");
            }

            _components.ForEach(c => c.Validate(e));
        }


        public ValidationResult Validate(IEnumerable<ComTypeLibKey> typeLibKeys)
        {
            var vr = ValidationResult.Success;
            // vr is reassigned inside the lambda, so each component's result accumulates into the
            // returned value.
            _components.ForEach(c => vr = vr.Add(c.Validate(typeLibKeys)));
            return vr;
        }

        public ValidationResult Validate(IEnumerable<ComInterfaceKey> interfaceKeys)
        {
            var vr = ValidationResult.Success;
            _components.ForEach(c => vr = vr.Add(c.Validate(interfaceKeys)));
            return vr;
        }

        public void Delete(IEnumerable<ComTypeLibKey> typeLibKeys, DeploymentScope scope, IVariableExpander e)
        {
            _components.ForEach(c => c.Delete(typeLibKeys, scope, e));
        }

        public void Delete(IEnumerable<ComInterfaceKey> interfaceKeys, DeploymentScope scope, IVariableExpander e)
        {
            _components.ForEach(c => c.Delete(interfaceKeys, scope, e));
        }
    }
}
