/*
 * Holds one registry value of a COM key, with its name, kind and text, and helpers that test the
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Com
{
    public class RegistryValue
    {
        public string Name { get; }
        public string Value { get; }
      
        public RegistryValueKind ValueKind { get; }

        /// <summary>
        /// An empty name marks the key's default value; Name must not be null here or in
        /// IsServerExecutableValue.
        /// </summary>
        public bool IsDefaultValue => Name.Equals(string.Empty);

        public bool IsServerExecutableValue =>
           Name.Equals("ServerExecutable", StringComparison.OrdinalIgnoreCase);

        public bool IsExcluded(IEnumerable<string> excludedValues)
        {
            return excludedValues.Contains(Name, StringComparer.OrdinalIgnoreCase);
        }

        [PublicAPI]
        public bool Contains(string value, StringComparison stringComparison)
        {
            // A null Value makes the lifted comparison false instead of throwing, and an empty
            // search string matches any non-null Value.
            return Value?.IndexOf(value, stringComparison) >= 0;
        }

        public RegistryValue(string name, RegistryValueKind valueKind, string value)
        {
            Name = name;
            ValueKind = valueKind;
            Value = value;
        }
    }
}
