using System.Security.Cryptography.X509Certificates;

namespace Fennetia.Container.Core.Certificates
{
    /// <summary>
    /// A signing certificate loaded with its private key.
    /// </summary>
    public interface ICertificate
    {
        string Issuer();
        string Subject();
        X509Certificate2 Cert();
        byte[] RawData();
        bool IsExpired();
    }
}
