/*
 * Defines a closed set of licence scope tokens in "action:target" form, plus two serializable
 * exception types: one that bundles several inner exceptions under a single message, and one that
 * carries only a message.
 */
using System;
using System.Runtime.Serialization;

namespace Fennetia.Container.Core.Licensing
{
    /// <summary>
    /// The private constructor means the static fields below are the only instances, and with no
    /// Equals override, two scopes compare equal only by reference.
    /// </summary>
    public class Scope
    {
        private readonly string _name;

        public static readonly Scope DeployOffline = new Scope( "deploy:offline" );

        public static readonly Scope DeployOnline = new Scope( "deploy:online" );

        public static readonly Scope RunOffline = new Scope( "run:offline" );

        public static readonly Scope RunOnline = new Scope( "run:online" );

        public static readonly Scope DeployAnyContainer = new Scope( "deploy:any-container" );

        public static readonly Scope RunAnyContainer = new Scope( "run:any-container" );

        public static readonly Scope WriteUsageEvents = new Scope( "write:usage-events" );

        /// <summary>
        /// Returns the raw token, so RunOnline gives "run:online".
        /// </summary>
        public override string ToString()
        {
            return _name;
        }

        private Scope( String name )
        {
            _name = name;
        }
    }

    [Serializable]
    public class AggregateInvalidLicenceException : AggregateException
    {
        public AggregateInvalidLicenceException( string message, params Exception[] innerExceptions ) : base( message, innerExceptions )
        {   
        }

        /// <summary>
        /// This constructor lets serialization rebuild the exception from its stored state.
        /// </summary>
        protected AggregateInvalidLicenceException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }

    [Serializable]
    public class PackageHashException : Exception
    {
        public PackageHashException( string message )
            : base( message )
        {
        }

        protected PackageHashException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
