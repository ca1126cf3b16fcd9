/*
 * Verifies RSA PKCS#1 v1.5 signatures over a SHA-256 hash of the given bytes. The public IsValid
 * takes the key as a base64 modulus and exponent. IsCertValid instead parses a signing
 * certificate, checks that it was signed by the key in a second certificate, and then verifies
 * with the signing certificate's own RSA key. Both routes end in the same hash-and-verify steps,
 * and on both the signature is base64url text decoded by FromBase64Url.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Fennetia.Container.Core.Utilities;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RSACryptoServiceProvider = System.Security.Cryptography.RSACryptoServiceProvider;

namespace Fennetia.Container.Core.Licensing
{
	public static class RsaUsingSha256
	{
        public static bool IsValid(byte[] dataToVerify, string signature, string publicKey, string exponent)
		{
			// Modulus and exponent use standard base64, unlike the signature. Malformed text
			// throws FormatException here, and this method does not catch it.
			var rsaParameters = new RSAParameters { Modulus = Convert.FromBase64String(publicKey), Exponent = Convert.FromBase64String(exponent) };
			var rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(rsaParameters);

			using (var sha256 = SHA256.Create())
			{
				var hash = sha256.ComputeHash(dataToVerify);

                var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
                rsaDeformatter.SetHashAlgorithm("SHA256");
                return rsaDeformatter.VerifySignature(hash, FromBase64Url(signature));
			}
		}

	    public static bool IsCertValid(byte[] dataToVerify, string signature, string publicCert, string tokenCert)
	    {
	        // On this route any failure comes back as false rather than an exception: an
	        // unreadable certificate, a non-RSA key, a failed issuer check or bad base64.
	        try
	        {
                var rsaParameters = DotNetUtilities.ToRSAParameters(RsaKeyParameters(publicCert, tokenCert));
                return IsValid(rsaParameters, dataToVerify, signature);
	        }
	        catch 
	        {
                return false;
            }
	    }
        private static RsaKeyParameters RsaKeyParameters(String publicCert, String tokenCert)
	    {
	        var parser = new X509CertificateParser();
	        X509Certificate signingCert;
	        using (var signingCertificateStream = tokenCert.ToStream())
	        {
                signingCert = parser.ReadCertificate(signingCertificateStream);
            }

	        // The issuer check must pass before the token certificate's key is used for the
	        // signature. Failing it throws, and the outer catch turns that into false.
	        if (!IsCertValid(signingCert, publicCert))
	        {
	            throw new InvalidDataException("Signing cert was not signed by Fennetia CA.");
	        }

            // The cast throws InvalidCastException for a non-RSA key, which the caller's catch
            // also turns into false.
            return (RsaKeyParameters)signingCert.GetPublicKey();
	    }

	    private static bool IsCertValid(X509Certificate signingCert, string publicCert)
	    {
	        var parser = new X509CertificateParser();
	        X509Certificate fennetiaCert;
	        using (var fennetiaCertificateStream = publicCert.ToStream())
	        {
                fennetiaCert = parser.ReadCertificate(fennetiaCertificateStream);
            }
	        try
	        {
	            var publicKey = fennetiaCert.GetPublicKey();
                // Verify throws when the signature on signingCert does not match publicKey. Only
                // that signature is checked here.
                signingCert.Verify(publicKey);
	            return true;
	        }
	        catch
	        {
                return false;
            }
	    }

	    private static bool IsValid(RSAParameters rsaParameters, byte[] dataToVerify, string signature)
	    {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParameters);

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(dataToVerify);

                var rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
                rsaDeformatter.SetHashAlgorithm("SHA256");
                return rsaDeformatter.VerifySignature(hash, FromBase64Url(signature));
            }
        }

        private static byte[] FromBase64Url(string base64Url)
	    {
	        // Restores the '=' padding that base64url drops. A length of 22 (22 % 4 = 2) gets
	        // "==", a length of 23 gets "=", and a multiple of 4 is left as is.
	        string padded = base64Url.Length % 4 == 0 ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
	        // Maps the URL-safe alphabet back to standard base64 before decoding.
	        string base64 = padded.Replace("_", "/").Replace("-", "+");
	        return Convert.FromBase64String(base64);
	    }
	}
}
