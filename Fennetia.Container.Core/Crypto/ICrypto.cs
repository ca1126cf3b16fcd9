/*
 * Computes SHA-256 digests of a text or raw bytes as strings.
 */
namespace Fennetia.Container.Core.Crypto
{
  public interface ICrypto
  {
    string Sha256(string value);
    string Sha256(byte[] value);
  }
}
