/*
 * Maps placeholder tokens to values and expands text by replacing each registered token wherever
 * it occurs, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.ContainerVariables
{
    public class Variables : IVariableExpander
    {
        public const string RootHivePlaceholder = "%RootHive%";
        public const string PackageIdPlaceholder = "%GUID%";
        public const string DefaultDirPlaceholder = "%DefaultDir%";
        readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public void Add(string name, string value)
        {
            // Names are compared case-sensitively here, so %guid% and %GUID% can both be added.
            // Adding the exact same name twice throws.
            _variables.Add(name, value);
        }

        public bool Contains(string name)
        {
            return _variables.ContainsKey(name);
        }

        public string Expand(string input)
        {
            // Null stays null and empty stays empty, unlike the aggregate expander, which returns
            // empty for both.
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Where is lazy and captures input, which the loop reassigns. Each token is therefore
            // tested against text already rewritten by earlier replacements, so a token inside an
            // inserted value is also expanded.
            var variableNames = _variables.Keys.Where(variableName =>
                input.IndexOf(variableName, StringComparison.InvariantCultureIgnoreCase) >= 0);
            foreach (var variableName in variableNames)
            {
                input = input.Replace(variableName, _variables[variableName],
                    StringComparison.InvariantCultureIgnoreCase);
            }
            return input;
        }
    }
}
