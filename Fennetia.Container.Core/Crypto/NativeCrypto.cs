/*
 * Computes the same UTF-8 SHA-256 hashes as the managed variant but through
 * SHA256CryptoServiceProvider, so for equal input both return the same uppercase hex string with
 * no separators.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fennetia.Container.Core.Crypto
{
  public class NativeCrypto : ICrypto
  {
    public string Sha256(string value)
    {
      using (var sha256 = new SHA256CryptoServiceProvider())
        return ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    public string Sha256(byte[] value)
    {
      using (var sha256 = new SHA256CryptoServiceProvider())
        return ToString(sha256.ComputeHash(value));
    }

    /// <summary>
    /// Same formatting as the managed variant, so results from either class compare equal for the
    /// same input.
    /// </summary>
    private static string ToString(byte[] hashedValue)
    {
      return BitConverter.ToString(hashedValue).Replace("-", string.Empty);
    }
  }
}
