/*
 * Reads licence metadata from the issuer and subject names of the signing certificate. Each name
 * has its whitespace stripped and is split on commas into KEY=VALUE parts. These parts are mapped
 * by reflection onto a small object whose properties, CN, O and OU, match the attribute keys. The
 * issuer supplies the user id, issuer and audience, and the subject supplies the customer id and
 * name. CertificateMetadata parses on first use and caches the result. Validate always parses
 * again, replacing the cache, and reports a parse failure and an expired certificate as separate
 * failures with code -25.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Utilities;

namespace Fennetia.Container.Core.Certificates
{
    public class X509CertificateFile
    {
        public const string FileExtension = ".pfx";
        /// <summary>
        /// Cached parse result; it stays null until a parse succeeds.
        /// </summary>
        private CertificateMetadata _metadataObject;
        /// <summary>
        /// Minimum number of comma-separated parts the issuer must have; fewer parts throw
        /// InvalidLicenceException.
        /// </summary>
        private const int IssuerInformationParts = 3;
        private const int SubjectInformationParts = 2;
        private readonly ICertificate _signingCert;

        public X509CertificateFile(ICertificate signingCert)
        {
            _signingCert = signingCert;
        }

        public CertificateMetadata CertificateMetadata()
        {
            // A parse failure throws InvalidLicenceException to the caller and leaves the cache
            // null, so the next call tries again.
            _metadataObject = _metadataObject ?? DeserialiseMetadataObject();
            return _metadataObject;
        }

        public ValidationResult Validate()
        {
            var result = ValidationResult.Success;

            try
            {
                _metadataObject = DeserialiseMetadataObject();
            }
            catch (InvalidLicenceException e)
            {
                // Failures are combined rather than returned early, so a bad name and an expired
                // certificate can both be reported.
                result = result.Add(ValidationResult.Failure(e.Message, -25));
            }

            if (_signingCert.IsExpired())
            {
                result = result.Add(ValidationResult.Failure("Signing certificate is expired.", -25));
            }

            return result;
        }

        private CertificateMetadata DeserialiseMetadataObject()
        {
            var issuerCertificateObject = IssuerObject();
            var subjectCertificateObject = SubjectObject();

            return new CertificateMetadata
            {
                CustomerId = subjectCertificateObject.CN,
                CustomerName = subjectCertificateObject.O,
                Issuer = issuerCertificateObject.O,
                Audience = issuerCertificateObject.OU,
                UserId = issuerCertificateObject.CN
            };
        }

        private IssuerCertificateObject IssuerObject()
        {
            var issuer = _signingCert.Issuer();
            if (string.IsNullOrEmpty(issuer))
            {
                throw new InvalidLicenceException("Invalid signing certificate.");
            }

            // For example, "CN=u1, OU=aud, O=Big Org" becomes "CN=u1,OU=aud,O=BigOrg" and splits
            // into three parts. Spaces inside values are removed too.
            var issuerSerialisation = issuer.RemoveAllWhitespace().Split(',');
            // Only the number of parts is checked, so three parts without an OU still pass and
            // leave Audience null.
            if (issuerSerialisation.Length < IssuerInformationParts)
            {
                throw new InvalidLicenceException("Invalid signing certificate.");
            }

            var issuerObject = new IssuerCertificateObject();
            MapProperties(issuerSerialisation, issuerObject);
            return issuerObject;
        }

        private SubjectCertificateObject SubjectObject()
        {
            var subject = _signingCert.Subject();
            if (string.IsNullOrEmpty(subject))
            {
                throw new InvalidLicenceException("Invalid signing certificate.");
            }

            var subjectSerialisation = subject.RemoveAllWhitespace().Split(',');
            if (subjectSerialisation.Length < SubjectInformationParts)
            {
                throw new InvalidLicenceException("Invalid signing certificate.");
            }

            var subjectObject = new SubjectCertificateObject();
            MapProperties(subjectSerialisation, subjectObject);
            return subjectObject;
        }

        private static void MapProperties<T>(IEnumerable<string> mapFrom, T mapTo)
        {
            foreach (var keyValuePair in mapFrom)
            {
                // A part with more than one '=' keeps only the text up to the second '=' as its
                // value.
                var keyValueParts = keyValuePair.Split('=');
                var key = keyValueParts[0];
                var value = keyValueParts[1];
                // GetProperty matches names case-sensitively, so keys such as C or L, or a
                // lowercase "cn", are skipped; if a key repeats, its last value wins.
                PropertyInfo propertyInfo = typeof(T).GetProperty(key);
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    var newValue = Convert.ChangeType(value, propertyInfo.PropertyType);
                    propertyInfo.SetValue(mapTo, newValue, null);
                }
            }
        }
    }

    /// <summary>
    /// Licence fields filled by DeserialiseMetadataObject from the certificate's issuer and subject
    /// names.
    /// </summary>
    public class CertificateMetadata
    {
        public string UserId { get; set; }
        public string Issuer { get; set; }
        public string Audience { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
    }

    /// <summary>
    /// Property names must match the certificate attribute keys exactly, because MapProperties
    /// looks them up by name.
    /// </summary>
    public class IssuerCertificateObject
    {
        public string CN { get; set; }
        public string OU { get; set; }
        public string O { get; set; }
    }

    public class SubjectCertificateObject
    {
        public string CN { get; set; }
        public string O { get; set; }
    }
}
