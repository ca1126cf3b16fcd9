/*
 * Redirects each visited key into the Wow6432Node view by inserting Wow6432Node right after the
 * first "Classes" in its subkey, unless it is already there. On a 32-bit operating system, keys
 * are copied unchanged. Values travel with their keys, and the first key visited becomes the root
 * that later keys are added to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennetia.Container.Core.Com.Visitors
{
    // Move keys under Wow6432Node on a 64-bit operating system.
    internal class WowVisitor : IComKeyTransformation
    {
        private const string Classes = "Classes";
        private const string Wow6432Node = "Wow6432Node";

        private ComKey _key;

        public ComKey Key()
        {
            return _key;
        }

        public void PreVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
            // The values are read into a list once, so the ComKey does not enumerate the caller's
            // sequence again.
            values = values.ToList();

            if (!Environment.Is64BitOperatingSystem)
            {
                Add(new ComKey(path, values));
                return;
            }

            // IndexOf ignores case; for "Software\Classes\Clsid\{X}", "Classes" starts at 9, so
            // the text after it starts at 16.
            var subKeyStartAfterClasses = path.SubKey.IndexOf(Classes, StringComparison.InvariantCultureIgnoreCase) + Classes.Length;
            // Twelve characters is the length of "\Wow6432Node". A shorter key, such as
            // "Software\Classes\.txt", is read to its end.
            var nextSubKeyAfterClasses = path.SubKey.Substring(subKeyStartAfterClasses, Math.Min(12, path.SubKey.Length - subKeyStartAfterClasses)).Trim('\\');

            // For example, "Software\Classes\Clsid\{X}" becomes
            // "Software\Classes\Wow6432Node\Clsid\{X}", while a subkey already under Wow6432Node
            // is kept, with only its leading and trailing backslashes trimmed.
            var subkey = Wow6432Node.Equals(nextSubKeyAfterClasses, StringComparison.OrdinalIgnoreCase) ? path.SubKey.Trim('\\') : path.SubKey.Substring(0, subKeyStartAfterClasses).Trim('\\') + @"\Wow6432Node\" + path.SubKey.Substring(subKeyStartAfterClasses).Trim('\\');
            Add(new ComKey(new Registry.Path(path.Hive, subkey), values));
        }

        public void PostVisit(Registry.Path path, IEnumerable<RegistryValue> values)
        {
        }

        /// <summary>
        /// The first key only becomes the root and is not added to itself; each later key is added
        /// to that root.
        /// </summary>
        private void Add(ComKey k)
        {
            if (_key == null)
            {
                _key = k;
                return;
            }

            _key.Add(k);
        }
    }
}
