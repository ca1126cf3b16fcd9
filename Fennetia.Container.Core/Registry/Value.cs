/*
 * Holds an immutable registry value made of a RegistryValueKind, the converted data object and a
 * value name, which can be written under or deleted from a RegistryKey. Values are built either
 * from ready data or from text through RegistryValueFromStringConverter. Two values are equal when
 * kinds match, data matches (byte arrays by content) and names match ignoring case; GetHashCode
 * follows the same rules.
 */
namespace Fennetia.Container.Core.Registry
{
    using System;
    using System.Linq;

    using Microsoft.Win32;

    public sealed class Value
    {
        /// <summary>
        /// CreateFromStringValue returns this for null text, and WriteUnder writes nothing for any
        /// value equal to it.
        /// </summary>
        private static readonly Value DefaultValue = new Value(RegistryValueKind.String, null, string.Empty);

        private readonly RegistryValueKind _registryValueKind;

        private readonly object _value;

        private readonly string _valueName;

        private Value(RegistryValueKind registryValueKind, object value, string valueName)
        {
            _registryValueKind = registryValueKind;
            _value = value;
            _valueName = valueName;
        }

        public static Value Create(RegistryValueKind registryValueKind, object value, string valueName = "")
        {
            // Enum.GetName returns null for numeric values with no defined name, e.g.
            // (RegistryValueKind)42, and those are stored as Unknown.
            return
                new Value(
                    Enum.GetName(typeof(RegistryValueKind), registryValueKind) == null
                        ? RegistryValueKind.Unknown
                        : registryValueKind,
                    value, valueName);
        }

        public static Value CreateFromStringValue(RegistryValueKind registryValueKind, string value, string valueName = "")
        {
            // Null text gives the shared default whatever the requested kind and name.
            if (value == null)
            {
                return DefaultValue;
            }

            var converter = new RegistryValueFromStringConverter();
            var valueObject = converter.ConvertFromString(value, registryValueKind);
            return Create(registryValueKind, valueObject, valueName);
        }

        private bool Equals(Value other)
        {
            return _registryValueKind == other._registryValueKind && AreValuesEqual(other)
                   && string.Equals(_valueName, other._valueName, StringComparison.OrdinalIgnoreCase);
        }

        private bool AreValuesEqual(Value other)
        {
            // object.Equals covers both-null data and equal strings or boxed numbers before the
            // fallback to byte-array contents.
            if (object.Equals(_value, other._value))
            {
                return true;
            }

            var thisBytes = _value as byte[];
            var otherBytes = other._value as byte[];
            if (thisBytes == null || otherBytes == null)
            {
                return false;
            }

            return thisBytes.SequenceEqual(otherBytes);
        }

        public object Object => _value;

        public string Name => _valueName;

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = obj as Value;
            return other != null && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (((int)_registryValueKind * 397) ^ (_value != null ? GetValueHashCode() : 0)) * 397
                       ^ (_valueName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_valueName) : 0);
            }
        }

        private int GetValueHashCode()
        {
            var thisBytes = _value as byte[];
            // Byte hashes are combined by XOR, seeded with 297, to match the content comparison in
            // Equals; order does not matter, e.g. {1,2} and {2,1} both give 297^1^2 = 298.
            return thisBytes == null ? _value.GetHashCode() : thisBytes.Aggregate(297, (a, e) => a ^ e.GetHashCode());
        }

        public override string ToString()
        {
            return $"Value '{_valueName}'. value='{_value}'. type='{_registryValueKind}'.";
        }

        public void WriteUnder(RegistryKey subkey)
        {
            // This resolves to the private Equals(Value), so any String-kind value with null data
            // and an empty name is skipped.
            if (Equals(DefaultValue))
            {
                return;
            }

            subkey.SetValue(_valueName, _value, _registryValueKind);
        }

        public Value ToLower()
        {
            // Casts the data to string, so this works only for string data; lowering uses the
            // current culture.
            return new Value(_registryValueKind, ((string)_value).ToLower(), _valueName);
        }

        public void DeleteFrom(RegistryKey registryKey)
        {
            // With throwOnMissingValue set to false, deleting an absent value does nothing.
            registryKey.DeleteValue(_valueName, false);
        }
    }
}
