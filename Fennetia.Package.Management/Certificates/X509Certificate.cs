/*
 * Wraps a certificate loaded from a password-protected file and exposes its issuer, subject, raw
 * bytes and expiry, with the expiry converted through EpochTime.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Certificates;

namespace Fennetia.Package.Management.Certificates
{
    public class X509Certificate : ICertificate
    {
        private readonly X509Certificate2 _signingCert;
        
        public X509Certificate(string path, string password)
        {
            _signingCert = new X509Certificate2(path, password);
        }

        public string Issuer()
        {
            return _signingCert.Issuer;
        }

        public string Subject()
        {
            return _signingCert.Subject;
        }

        public X509Certificate2 Cert()
        {
            return _signingCert;
        }

        public byte[] RawData()
        {
            return _signingCert.RawData;
        }

        public bool IsExpired()
        {
            // Both the current local time and NotAfter pass through EpochTime before they are
            // compared, so the certificate counts as expired only once now is strictly past its
            // end.
            return EpochTime.ToEpoch(DateTime.Now) > ExpiryTime();
        }

        public long ExpiryTime()
        {
            return EpochTime.ToEpoch(_signingCert.NotAfter);
        }
    }
}
