/*
 * Computes SHA-256 digests with the managed SHA256Managed class, encoding string input as UTF-8
 * first, and returns the digest as uppercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennetia.Container.Core.Crypto
{
  public class FrameworkCrypto : ICrypto
  {
    public string Sha256(string value)
    {
      using (var sha256 = new SHA256Managed())
        return ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    public string Sha256(byte[] value)
    {
      using (var sha256 = new SHA256Managed())
        return ToString(sha256.ComputeHash(value));
    }

    private static string ToString(byte[] hashedValue)
    {
      // BitConverter gives "0A-FF"; dropping the dashes gives "0AFF", so a 32-byte digest becomes
      // 64 characters.
      return BitConverter.ToString(hashedValue).Replace("-", string.Empty);
    }
  }
}
