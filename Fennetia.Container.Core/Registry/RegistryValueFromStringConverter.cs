/*
 * Converts the text form of a registry value into the .NET object that matches its
 * RegistryValueKind. All numbers go through one 64-bit parser, which accepts decimal, 0x-prefixed
 * hex and "hex(n):" byte lists. Binary and None values become byte arrays built from two-digit hex
 * tokens, multi-strings go to MultiStringRegistryValueConverter, and string kinds pass through
 * unchanged. Parse failures surface as ValueParsingException.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Registry
{
    public class RegistryValueFromStringConverter
    {
        private readonly MultiStringRegistryValueConverter _multiStringConverter = new MultiStringRegistryValueConverter();

        public object ConvertFromString(string value, RegistryValueKind valueType)
        {
            switch (valueType)
            {
                case RegistryValueKind.MultiString:
                    return GetMultiStringValue(value);
                case RegistryValueKind.DWord:
                    return Parse32BitNumber(value);
                case RegistryValueKind.QWord:
                    return Parse64BitNumber(value);
                case RegistryValueKind.None:
                    return GetNoneValue(value);
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                case RegistryValueKind.Unknown:
                    return value;
                // Binary and every kind not listed above, such as an undefined numeric kind, are
                // parsed as hex bytes.
                case RegistryValueKind.Binary:
                default:
                    return GetBinaryValue(value);
            }
        }

        private byte[] GetBinaryValue(string value)
        {
            string[] tokens;
            bool containsCommas = value.Contains(',');
            // With commas, each token is one byte, e.g. "0a,ff"; without them, the text is cut
            // into two-character pairs, e.g. "0aff" gives "0a" and "ff"; both yield {0x0A, 0xFF}.
            if (containsCommas)
            {
                tokens = value.Split(',');
            }
            else
            {
                tokens = new string[value.Length / 2];
                for (int i = 0; i < value.Length; i += 2)
                {
                    tokens[i / 2] = value.Substring(i, 2);
                }
            }

            return tokens.Select(GetByteFromHex).ToArray();
        }

        private int Parse32BitNumber(string value)
        {
            // The int cast keeps the low 32 bits in an unchecked context, so "4294967295" or
            // "0xFFFFFFFF" becomes -1.
            return (int)Parse64BitNumber(value);
        }

        private long Parse64BitNumber(string value)
        {
            // Every failure in the try, including the ValueParsingException from GetRegHexType or
            // the default branch, is caught and rethrown as one ValueParsingException carrying the
            // input and the inner message.
            try
            {
                var numberFormat = GetNumberFormat(value);
                ulong result;
                switch (numberFormat)
                {
                    case NumberFormat.PlainNumber:
                        result = ulong.Parse(value);
                        break;
                    case NumberFormat.StandardHex:
                        result = ulong.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);
                        break;
                    case NumberFormat.RegHex:
                        result = GetRegHexValue(value);
                        break;
                    default:
                        throw new ValueParsingException("'{0}' was not a valid enum value.");
                }
                // The value is parsed as unsigned so full 64-bit patterns are accepted; this cast
                // then maps values above long.MaxValue to negatives, e.g. 0xFFFFFFFFFFFFFFFF to
                // -1.
                return (long)result;
            }
            catch (Exception e)
            {
                throw new ValueParsingException(e, "Could not parse value {0} as a 64 bit number. Exception message {1}", value, e.Message);
            }
        }

        private ulong GetRegHexValue(string value)
        {
            var regHexType = GetRegHexType(value);

            bool reverseTokenOrder = false;
            switch (regHexType)
            {
                case RegHexTypes.QWordLittleEndian:
                case RegHexTypes.DwordLittleEndian:
                    reverseTokenOrder = true;
                    break;
                case RegHexTypes.DwordBigEndian:
                    break;
            }

            // Seven characters skip the "hex(x):" prefix, and the comma-separated bytes are
            // joined, reversed first for little-endian kinds; e.g. "hex(4):01,00,00,00" becomes
            // "00000001" = 1, and "hex(5):00,00,00,01" also gives 1.
            var tokens = value.Substring(7).Split(',').ToList();

            if (reverseTokenOrder)
            {
                tokens.Reverse();
            }
            
            var orderedString = tokens.Aggregate("", (current, s) => current + s);

            return ulong.Parse(orderedString, System.Globalization.NumberStyles.HexNumber);
        }

        private RegHexTypes GetRegHexType(string value)
        {
            // Matching here is ordinal and case-sensitive, while IsRegHexFormat ignores case, so
            // "HEX(4):..." is routed here and rejected.
            if (value.IndexOf("hex(b)", StringComparison.Ordinal) == 0)
            {
                return RegHexTypes.QWordLittleEndian;
            }
            if (value.IndexOf("hex(4)", StringComparison.Ordinal) == 0)
            {
                return RegHexTypes.DwordLittleEndian;
            }
            if (value.IndexOf("hex(5)", StringComparison.Ordinal) == 0)
            {
                return RegHexTypes.DwordBigEndian;
            }
            throw new ValueParsingException("Unable to handle registry value: {0}", value);
        }

        private enum RegHexTypes
        {
            QWordLittleEndian, DwordLittleEndian, DwordBigEndian
        }

        private enum NumberFormat
        {
            PlainNumber, StandardHex, RegHex
        }

        private NumberFormat GetNumberFormat(string value)
        {
            NumberFormat result;
            if (IsRegHexFormat(value))
            {
                result = NumberFormat.RegHex;
            }
            else if (IsHex(value))
            {
                result = NumberFormat.StandardHex;
            }
            else
            {
                result = NumberFormat.PlainNumber;
            }
            return result;
        }

        private byte[] GetNoneValue(string value)
        {
            // Null or empty text yields an empty array instead of reaching GetBinaryValue.
            return String.IsNullOrEmpty(value) ? new byte[0] : GetBinaryValue(value);
        }

        private bool IsHex(string value)
        {
            // Only a lowercase "0x" counts; "0X10" falls through to decimal parsing and fails.
            return value.Length >= 2 && value[0] == '0' && value[1] == 'x';
        }

        private bool IsRegHexFormat(string value)
        {
            return value.IndexOf("hex", 0, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private string[] GetMultiStringValue(string value)
        {
            return _multiStringConverter.ConvertFromString(value);
        }

        private byte GetByteFromHex(string hex)
        {
            byte b;
            // HexNumber allows leading and trailing whitespace, so the tokens of "0a, ff" parse,
            // but an empty token such as the one in "0a,,ff" throws.
            if (!byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.CurrentInfo, out b))
            {
                throw new ValueParsingException("Could not parse hex value {0} as a byte", hex);
            }
            return b;
        }
    }
}
