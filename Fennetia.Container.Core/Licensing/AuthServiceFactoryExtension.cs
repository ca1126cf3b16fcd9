/*
 * Extension methods that let licensing factories and services be chained fluently. Then wraps two
 * deploy factories or two run factories in the matching composite type, and WithFallback wraps a
 * run authorisation service together with a callback that can supply a replacement service. Each
 * method only builds the wrapper; how and when the second element is used is decided by the
 * wrapper types.
 */
using System;
using Fennetia.Container.Core.Licensing.Run;
using AuthServiceFactoryRun = Fennetia.Container.Core.Licensing.Run.CompositeRunAuthServiceFactory;
using RunAuthorisationServiceWithFallback = Fennetia.Container.Core.Licensing.Run.RunAuthorisationServiceWithFallback;
using AuthServiceFactoryDeploy = Fennetia.Container.Core.Licensing.Deploy.CompositeDeployAuthServiceFactory;

namespace Fennetia.Container.Core.Licensing
{
    using Deploy;

    public static class AuthServiceFactoryExtension
    {
        public static IDeployAccessTokenAuthServiceFactory Then(this IDeployAccessTokenAuthServiceFactory first, IDeployAccessTokenAuthServiceFactory second)
        {
            return new AuthServiceFactoryDeploy(first, second);
        }
        
        public static IRunAccessTokenAuthServiceFactory Then(this IRunAccessTokenAuthServiceFactory first, IRunAccessTokenAuthServiceFactory second)
        {
            return new AuthServiceFactoryRun(first, second);
        }
        
        /// <summary>
        /// The callback is passed without being invoked here, so any fallback service is created
        /// only if and when the wrapper calls it.
        /// </summary>
        public static IRunAuthorisationService WithFallback(this IRunAuthorisationService first, Func<IRunAuthorisationService> errorAction)
        {
            return new RunAuthorisationServiceWithFallback(first, errorAction);
        }
    }
}
