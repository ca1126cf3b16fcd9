/*
 * Collects a default directory plus an optional package id and root hive, then turns them into a
 * Variables expander for deployment placeholders. Default creates the instance, and the With
 * methods change that same object and return it. Build reads the fields at the moment it is
 * called, so settings applied later do not reach an expander already returned.
 */
using System;
using Fennetia.Container.Core.Registry;

namespace Fennetia.Container.Core.ContainerVariables
{
    public class DeployContextVariables
    {
        readonly string _defaultDir;
        string _packageId;
        /// <summary>
        /// RootHive.Invalid means "not set"; while the field holds it, Build registers no root hive
        /// placeholder.
        /// </summary>
        RootHive _rootHive = RootHive.Invalid;

        DeployContextVariables(string defaultDir)
        {
            _defaultDir = defaultDir;
        }

        public static DeployContextVariables Default(string defaultDir)
        {
            return new DeployContextVariables(defaultDir);
        }

        public DeployContextVariables WithRootHive(RootHive rootHive)
        {
            _rootHive = rootHive;
            return this;
        }

        public DeployContextVariables WithPackageId(string packageId)
        {
            _packageId = packageId;
            return this;
        }

        public IVariableExpander Build()
        {
            // Trailing backslashes are stripped from the default directory, e.g. C:\App\ becomes
            // C:\App, so a template like %DefaultDir%\file gets a single separator.
            const string TrimChars = "\\";
            Func<string, string> replace = s => s.TrimEnd(TrimChars.ToCharArray());

            var variables = new Variables();
            variables.Add(Variables.DefaultDirPlaceholder, replace(_defaultDir));
            // A null or empty package id leaves %GUID% unregistered, so Variables.Expand leaves
            // that token as literal text.
            if (!string.IsNullOrEmpty(_packageId))
            {
                variables.Add(Variables.PackageIdPlaceholder, _packageId);
            }

            if (!_rootHive.Equals(RootHive.Invalid))
            {
                variables.Add(Variables.RootHivePlaceholder, _rootHive.AsString());
            }
            return variables;
        }
    }
}
