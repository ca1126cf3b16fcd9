/*
 * Holds the fields of a decoded licence token as strings. IsValid only checks that the issuer and
 * audience match fixed values and ignores every other field.
 */
using System;
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing
{
    [PublicAPI]
    public class Payload
    {
        public String Iss { get; set; }
        public String Sub { get; set; }
        public String Aud { get; set; }
        public String Iat { get; set; }
        public String Exp { get; set; }
        public String Scope { get; set; }
        public String Chash { get; set; }
        public String Cid { get; set; }
        public String ConId { get; set; }
        public String Cnm { get; set; }
        public String Mhash { get; set; }
        public String Uhash { get; set; }
        public String Cert { get; set; }

        public bool IsValid()
        {
            // Both comparisons ignore case, and a null Iss or Aud becomes false through ?? false,
            // so a payload missing either field is never valid.
            return (Iss?.Equals("fennetia.com", StringComparison.OrdinalIgnoreCase) ?? false) && (Aud?.Equals("fennetia-container", StringComparison.OrdinalIgnoreCase) ?? false);
        }
    }
}
