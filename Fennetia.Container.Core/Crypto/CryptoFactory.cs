/*
 * Picks a SHA-256 hasher: the managed one when OSVersion.IsWindowsXp is true, otherwise the
 * CryptoServiceProvider-backed one.
 */
namespace Fennetia.Container.Core.Crypto
{
  public static class CryptoFactory
  {
    public static ICrypto Crypto()
    {
      if (OSVersion.IsWindowsXp)
        return new FrameworkCrypto();

      return new NativeCrypto();
    }
  }
}
