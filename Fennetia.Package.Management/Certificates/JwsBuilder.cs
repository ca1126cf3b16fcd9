/*
 * Builds and signs an RS256 JSON Web Signature from an X.509 certificate, with that certificate's
 * PEM text as a "cert" claim. Create loads the certificate into per-instance state, fills the
 * header and seeds the payload. Callers may then add claims with WithPayload and call Encode.
 * Encode hands the algorithm and claims to JwtBuilder and turns any failure into an
 * InvalidLicenceException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core.Certificates;
using Fennetia.Container.Core.Licensing;
using Fclp.Internals.Extensions;
using JWT.Algorithms;
using JWT.Builder;
using Org.BouncyCastle.OpenSsl;

namespace Fennetia.Package.Management.Certificates
{
    public class JwsBuilder
    {
        private readonly Dictionary<string, object> _payload = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _header = new Dictionary<string, string>();

        /// <summary>
        /// Each builder keeps its own certificate and algorithm, so builders do not sign with each
        /// other's key.
        /// </summary>
        private string _pemCertificate;
        private RS256Algorithm _algorithm;

        public static JwsBuilder Create(ICertificate signingCert)
        {
            // "cert" holds this certificate's PEM, read once WithCertificate has run. WithHeader
            // needs _algorithm and must follow WithCertificate.
            var builder = new JwsBuilder()
                .WithCertificate(signingCert)
                .WithHeader();
            return builder.WithPayload(new Dictionary<string, object>
                {
                    {"cert", builder._pemCertificate}
                });
        }

        public JwsBuilder WithPayload(Dictionary<string, object> payload)
        {
            // Each entry goes through Dictionary.Add, so a key already present, such as a second
            // "cert", throws ArgumentException; entries added before it stay in the payload.
            payload.ForEach(p => _payload.Add(p.Key, p.Value));
            return this;
        }

        private JwsBuilder WithCertificate(ICertificate signingCert)
        {
            _pemCertificate = PemFromPfx(signingCert);
            // RS256Algorithm takes its keys from the X509Certificate2, so signing in Encode relies
            // on the certificate having its private key loaded.
            _algorithm = new RS256Algorithm(signingCert.Cert());
            return this;
        }

        private JwsBuilder WithHeader()
        {
            _header.Add("alg", _algorithm.HashAlgorithmName.Name);
            _header.Add("typ", "JWT");
            return this;
        }

        public string Encode()
        {
            try
            {
                // Entries named alg or typ, in any letter case, are left out of the extra headers
                // handed to JwtBuilder.
                var headers = _header
                    .Where(kvp => !kvp.Key.Equals("alg", StringComparison.OrdinalIgnoreCase)
                                  && !kvp.Key.Equals("typ", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(x => x.Key, x => x.Value);

                var builder = JwtBuilder.Create()
                    .WithAlgorithm(_algorithm)
                    .AddClaims(_payload);

                foreach (var header in headers)
                {
                    builder.AddHeader(header.Key, header.Value);
                }

                return builder.Encode();
            }
            catch (Exception ex)
            {
                // Only the caught exception's message is kept, after a fixed prefix; the exception
                // itself is not attached as an inner exception.
                throw new InvalidLicenceException("Unable to sign the token. " + ex.Message);
            }
        }

        private static string PemFromPfx(ICertificate certificateWrapper)
        {
            var sw = new StringWriter();

            var pw = new PemWriter(sw);
            // BouncyCastle parses the DER bytes and writes them as a PEM certificate block, so
            // only the public certificate is written and no private key; the flush makes sure the
            // StringWriter holds the full text before it is read.
            pw.WriteObject(new Org.BouncyCastle.X509.X509Certificate(certificateWrapper.RawData()));
            pw.Writer.Flush();

            return sw.ToString();
        }
    }
}
