using System;
using System.IO;
using System.Security.Cryptography;

namespace Fennetia.Container.Core.Eulas
{
    public static class Checksum
    {
        /// <summary>
        /// The SHA-1 of the file's bytes as upper-case hex.
        /// </summary>
        public static string Sha1(string filePath)
        {
            using (var sha1 = SHA1.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
