/*
 * String helpers for comparison-aware replacement, path trimming and parent checks, command-line
 * quoting, whitespace removal and turning a string into a readable stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Fennetia.Container.Core.Utilities
{
    public static class StringExtension
    {
        public static string Replace(this string s, string oldValue, string newValue, StringComparison comparisonType)
        {
            if (s == null) return null;
            // An empty oldValue would match at every position without advancing, so the input
            // comes back as is.
            if (string.IsNullOrEmpty(oldValue)) return s;

            var result = new StringBuilder(Math.Min(4096, s.Length));
            int pos = 0;

            // Copies the text between matches and appends newValue for each, resuming after the
            // match; e.g. "aXbxc" with "x" to "-" under OrdinalIgnoreCase gives "a-b-c".
            while (true)
            {
                int i = s.IndexOf(oldValue, pos, comparisonType);
                if (i < 0) break;
                result.Append(s, pos, i - pos);
                result.Append(newValue);
                pos = i + oldValue.Length;
            }
            result.Append(s, pos, s.Length - pos);

            return result.ToString();
        }

        /// <summary>
        /// Backslashes are trimmed before slashes, so "C:\a\/" keeps its last backslash and becomes
        /// "C:\a\".
        /// </summary>
        public static string EnsureDoesNotEndWithSlash(this string path)
        {
            return path
                .TrimEnd('\\')
                .TrimEnd('/');
        }

        public static bool ShouldEncloseInQuotes(this string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Contains(" ");
        }

        public static string EnsureEnclosedInQuotes(this string value)
        {
            value = value.Trim('"');
            return "\"" + value + "\"";
        }

        public static bool IsParent(this string parentPath, string other)
        {
            if (string.IsNullOrEmpty(parentPath))
            {
                return true;
            }

            // A trailing backslash on parentPath is itself the separator; otherwise other needs
            // one right after the prefix, so "C:\a" is parent of "C:\a\b" and of itself but not of
            // "C:\ab".
            var length = parentPath.EndsWith("\\") ? parentPath.Length - 1 : parentPath.Length;
            return other.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase) && (other.Length == parentPath.Length || other[length] == '\\');
        }

        public static string RemoveAllWhitespace(this string value)
        {
            return new string(value.Where(c => !Char.IsWhiteSpace(c)).ToArray());
        }

        public static Stream ToStream(this string str)
        {
            var stream = new MemoryStream();
            // The writer is flushed but not disposed, since disposing it would close the stream;
            // the position is reset so reading starts at the first byte.
            var writer = new StreamWriter(stream);
            writer.Write(str);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
    }
}
