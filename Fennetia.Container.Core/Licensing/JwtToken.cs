/*
 * Parses a dot-separated JWT into its three encoded segments, decodes the base64url header and
 * payload as JSON, and answers licence questions from the decoded payload. Create only splits the
 * string. Every later query goes through Payload, which decodes and parses again on each call, so
 * a token whose header or payload is not JSON is accepted by Create and fails with
 * InvalidLicenceException at first use. ValidateSignature checks the signature over the encoded
 * header and payload against the embedded RSA keys, or against the embedded CA certificates when
 * the payload carries a certificate.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fennetia.Container.Core.Licensing
{
    public class JwtToken
    {
        /// <summary>
        /// Exponent passed with every entry of _publicKeys on the key path of ValidateSignature;
        /// the certificate path does not use it.
        /// </summary>
        private const string PublicKeyExponent =
            "AQAB";

        /// <summary>
        /// First entry of _publicKeys, so ValidateSignature tries it before the QA and dev keys.
        /// </summary>
        private const string ProdPublicKey =
            "uMVAlfwETVMa5cXmh9Ja753N8HkpJJXRO3Nmcgh64V7+xt27fYYlcvEHlSrQwrnS7La4GcQB1o3EBCMsBeSUBG4oF2788R7VfvLwER9gJP2vXtkSyjKL3NR/cM7jpOl85HJ2a3C13b6bCv1PX+Lxhg4+SuM6hrlfeg/FaMzACQzVjLeWfmB4U6fdPC85JIS0489WHosq7e02/nvD13mtQwMMAz5defp7zrBo+jtmpliuePjt48F5UbRERxfxcE4aluowdz1Ev+WPS/LkdGp+snuBv5ms03Sodgu3TaMWkrhvZZZ6ueKRH45IADRyIEKR5NA7ryKbb78vgU5ewmnNxw==";

        private const string QaPublicKey =
            "z9zmJRVcS1QZ+tZN+jiWrrlUirrLTOLufqnwuHUA7ktzqEhIDgOBpF9e88++cnoLSqZreeVtHfuOiPNR4ABpU94FTx9oweOy9FnLIPO8c0vCzy9QOSHdpl9lqf+a8lpYin3BiEE97m20r4V3dNs8AY9avjYu+7mhZoTs8cXqCXjvhL3C9uJLxo2Fja/gW0RFqNAt7QLTJxA2tBYluU/dLY6BAeCdlFug5gNJ+8ZgUyVTp7v14IqykIK63XILWVFfpgSj2VdU22slpTCeiCjCyP5OyoVeaXqMRV7zjD/5mv1qG4FQgN7+1u3ZmaWPSBF4EgO6pcjVBtCt2CQLnBSc3Q==";

        private const string DevPublicKey =
            "0iWRZJ/9MPrgrYprQ5sNN9r15jsctT2qs6KnEV/hB8iXzI0Q8abyYDVJ/8nTkxTL8xmY97fs4kmWX341gKvZOo4xE+f/tRTOgrC4taMNN7ebmQS1XfcuR88+IJ7YePSWVKVMnJf+JLsu55lYTYeDLaqfs5qvPQ8sEHL3V9STU1Xlrz83iOe5+iqXUmSaJsDWvquN5A80CNKGkoLVdV7TiHFUh62c2Z3OI5GIrySmWmg6QX02P9Inm8+aKvYin3Ts4+CAKVecn9qtifG/QKb1Kv1KnA07qLX/oPhReS0jWBXOukBDtWtNMPZsTN4yY6MwNrQk5184HuTfyoWx96hRTQ==";

        /// <summary>
        /// PEM text with CRLF line breaks, used through _publicCerts only when the payload has a
        /// non-empty Cert.
        /// </summary>
        private const string DevPublicCaCert =
            "-----BEGIN CERTIFICATE-----\r\nMIIFGzCCAwOgAwIBAgIQaIP4HbsKQEiV6vcwPgp1wjANBgkqhkiG9w0BAQsFADAZMRcwFQYDVQQDEw5jbG91ZGhvdXNlLmNvbTAgFw0yMzA3MTIxNTU0MjZaGA8yMTIzMDcxMjE2MDQyNlowGTEXMBUGA1UEAxMOY2xvdWRob3VzZS5jb20wggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQC7u/30XZJS6/E24LBPkwAMbbMWPSmBT6qJBlaz4VSDQQNal2A9Y2sH2tjKCC42W1+g7DcE8A2JY2pUqAeomfRIMFeiqKg8TW+P6tquikq0UPc6b4tjV0b4ntTzfv+85Hob0vXQWQ8irzoFdLrlMZyMCuYGYWwnNQkP7n+ngdKuJWYJ+f6ip/l+7eMTeVq/WJ4p1mIcg6qJBAJ9sl+SULITVlfnlz/6nfUy5oDX3eKtat6olEy+X37HJNTomXkBZsAKtEM1o+0168J25IKVsiGzCli5mgOkaWWkVZrVw4DWDELP8mykMaQ6gmg3c6iWPbcpI9aYYYvsnom+6Mq31KKQaEvEhutqlIDSFyHy3cmV+sWSPr5FmT44rbg5Qj0+zWr9WlUztETcKkOfkLnMUEP4bwoh3BBNlpSgvz6ldVXxEDfYAl/78Rp7MJiYvEV1P9QNCi7k4cYXwgvpdALdvnLy4qdjfF9Via8zh6898BDMfpeLGZVIztnG5/vy1uz0dYvR+6EXimxHfcnR+np2gH4LRRt5tZCsv+GABL52rmBc8PoaRjoNmvOg9I4Oxhps7Pw/RNs9YhGEnbAXn/Yw4R9HRhUYIGCt/QTh+u61wyY5rZ+LhxeUI8VrF16vDzu9dUQfrWGFcOfbOIuX8VEY0TNnVsCoGDVv+Z3nO+Mm5NBPUQIDAQABo10wWzAOBgNVHQ8BAf8EBAMCAb4wCQYDVR0TBAIwADAfBgNVHSMEGDAWgBRg+b9uSopxofE/foJWhCt+YB0zkjAdBgNVHQ4EFgQUYPm/bkqKcaHxP36CVoQrfmAdM5IwDQYJKoZIhvcNAQELBQADggIBALDLmohdfHPblylCPjgfCmMZ3OJMPF5xEEyUyGuvNy9U4gDLkB1x+5Ni6haTItQNKQTAC2yxaen5xB/o42nsFYIfM8nnvzGoWuFPYAh3OvU6QV+/jxECXJWV2TvcH6YkFZ9qEcUpv9WYocDKLHPJsUGS5+Y/SOi2NrJczNBYl6/Q7u1qkUk5stsWCT9tkTohxxZqW4+sP+ii8j155t9nIYObmguqKDsuNRhCCrFfznlgjW5n5HQHWXy4/0SvRubhpgO10ZukMNTPKo6r5MNgnXPjvNaEAvl5yE0bBUVSxzTmU7uEkzWjLOIQcpwb7Xz3YRw8b92FRNTl8BBnFeNCN1Hb12CYziEVP6kL4UdWez7A9V8IrWjnWlG/QehCNdFem/kR/2BNRLfL07DMVCk9nl1u93gNwbbdBLXpYNxj3uEaRE9HSPRwVR+GqezwwVWSAFeoFtFigQ/Vqeg1v3VgEA5Tg7MDGVPi8NxJ7aJJ9hcg9G4EDGflveTcBKdL+AISyZjYcavHme41XXINFPH4JEne7oEHg8+rC0CxdMcjRadq5cUOTrlruXJ/yTV6cGf7Hub9r4Nfn4pLNRj+kSftGu07CWWue11qYJzNTDlMYQOx7Qjj0SEILupYfNIjyCSQxxMnIJwfv31We9aCRZDQLF+7j4+N2yklTmeIdV9kb1nk\r\n-----END CERTIFICATE-----\r\n";

        private const string QaPublicCaCert =
            "-----BEGIN CERTIFICATE-----\r\nMIIFGzCCAwOgAwIBAgIQCIa9CYmLSi+aDY0LPC6uRDANBgkqhkiG9w0BAQsFADAZMRcwFQYDVQQDEw5jbG91ZGhvdXNlLmNvbTAgFw0yMzA3MjAxNTUzNDRaGA8yMTIzMDcyMDE2MDM0NFowGTEXMBUGA1UEAxMOY2xvdWRob3VzZS5jb20wggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCfAR3BzDCKswgOvH/HBNblWvmp4s8LQBmRei0kn+8RW40gEiC7sYIsa86AS72X6Tr2Pvbb1d0+gQKcSXiP4gCBz00JSi+zb9qBFqFSfRTyxZswHkYYlw94svyI7ipW9FWIecvAbu5P8dzKKYWP4uen6/VyBSiele6BPqxc1FeiLxmWwtG+f3BGx8GZ7lraYqQ4BrWsO1OL9SpqbHHaTVwkBdw3RywOkxtJHGLqIVZEJM7QXH5WS9nh4deUmn6IxPMdBXcVNpD/eY2EgYytVZ25fVBTGe6a9QEOOv20k/u1PAnIkYvtbOHxdPBSo2YT2/bP1Lq5NLHG0wp1UZDOAmKqEALHKul7frRETPMNMcIvw5KpcOyiC/rJSLm3ghzDgbLcsNu5ui0/uMs/fTZv0y14wj5w03MckySmHygjis876QFD8vihLqQU3+Li63Veck/xjCcXhSnJgv/WCq4TajGb7efgdPSEWiu7pbdDZxukVDInEsHxg2e4gW0hkpfFBMxha08pKPJWIuoc3OQCDK4t2E5aEnjaq2VS4SFnN4ryzeFkcZiqigLCgojDG1u1pkKXPn5J19hOb3EWbJ4AfHXwUDGpLoXgM/M/6RStNGUZ3QMemSsS8ave8zhsz6mBP8lXKVou0UBGGC/vItkukpqEWuuXDWlHHMm6S6IdkosiRQIDAQABo10wWzAOBgNVHQ8BAf8EBAMCAb4wCQYDVR0TBAIwADAfBgNVHSMEGDAWgBRq5859rrjeIe0G1FZrXMussAfKYjAdBgNVHQ4EFgQUaufOfa643iHtBtRWa1zLrLAHymIwDQYJKoZIhvcNAQELBQADggIBAAEFMJYxXw/IXdqw48xZvYoW1Qk0wfMf9MkPZMl9mnmyD0CkdepU4rRMQi+jU2epjmGL9fZNJIVGqcQnYXeSV387pan70hrp+LVYvJxTasstFUCA8vBwv9DUHRM58+tT/LABrzVhuHOxYtuFJla6+JMquRlJfTjq4aylZrYMNCQ121DMHyDgHP+P2gR4+CsATRalck3ZJ9v2mCp861Jo0ItQUagHcxHmuQqvaL2Kr8MxwthDdZ6zv50kNzHZtuT/SKYP//qLuDF92zoW76HWFltxdqKk+rWIo+qH9CVSZrEi8TgqJ6au6UqeTWvhhh7X2cu/S3wvy1cgxyRhnpWCHXOzHiJxp33jT9qctz0thQKJcaRGxm+hKsKMGwCQBQJlGQT//LFBVlS6q0ttbRZRZsddcQfIxFCChOR1tJIp4IK6V05y5r26Q81gUdTWgu5n7AWrcjsTtjBYTBZT9med116mUZ/xqZYYY5IimlCSNYVPorA5oDY0yYBL/W2oD8Zb1tx0oNXY4tZ+ivcfeM5idXxZEpaBD6FC+4XFZzYFY1++jdVEYaYIObAG8Dl+haQ/qEJiR9jgtiZBIOdEA7yi6oEAM8ZUWiwLXErl+3C+lz3B6BObCeZxLRGeizvOudg61P0kNCUBFukZ8o2DT+0KcaEN5TQjCqX0oYLXbyyeNC/A\r\n-----END CERTIFICATE-----\r\n";

        private const string ProdPublicCaCert =
            "-----BEGIN CERTIFICATE-----\r\nMIIFGzCCAwOgAwIBAgIQIZLxm+o3SVKxYkDbbYOjBzANBgkqhkiG9w0BAQsFADAZMRcwFQYDVQQDEw5jbG91ZGhvdXNlLmNvbTAgFw0yMzA4MTQwOTAwMDJaGA8yMTIzMDgxNDA5MTAwMlowGTEXMBUGA1UEAxMOY2xvdWRob3VzZS5jb20wggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQDC5WPgPVIrKpCwb2K4NM2EYhdzGKhYHXsjERqP0spTTWzjJr6NsulUmd173C00ZKpNYX5NkP+NJNKeX6tO9N7ywj/A5GDyESGvB5tu7aYrFw4xRM9fI/y8oi+c+NBuI1ViP9y7OWlwE5BTgygeR47LN/wyNYpX7wZWc7ZrPm62O7zB5N7vuSlqby3IMBl4ubWs3hEBDcI991QXroOwvi8WkCSHV5gtDmAR3cBM1LGR4cn/ucWitv72Ud3F5Vw6o6F8HzA2UHFh7zYwI8JAA5/TH5pQ/yUh9LpBOFDy1aLXtvC1aAxJ84OjJvYX+X++B1lrwPcu+cV3c2HxB1J9EbUfDLMQZBE0aTDU2d30S2IzpYtLeaeUVPcBhlsUY9SrutkI/C5JdvaH27lRJ52shUcYJdYVe9dvPViXBdSzeWh37dZ4D7/Gyc6bwxs4Ko804wPrsRqwNowMyfV+BMM64pB9s0f+VM2egac5IfA93Is7GrU4qwF9X21fXpFgkmiD6Vzu4RHhzFTa9SqIPPqDCFNlDGQwUW/KDzsoIC78goXBfCBLSY+Q3ABaVNvs2R1husdLb+4k9JEu5LHiYfC1WENtLaAe5pLzp3yOU0iDd/kerzO0xBNLw4kB52wtyaYq/RVWCLfbVk63tDc4CCdHknmRbjAyu1tLvmdtRH/vVwT+xQIDAQABo10wWzAOBgNVHQ8BAf8EBAMCAb4wCQYDVR0TBAIwADAfBgNVHSMEGDAWgBTf/EIqjxNUV2aOEMkFaDsoMQnC+DAdBgNVHQ4EFgQU3/xCKo8TVFdmjhDJBWg7KDEJwvgwDQYJKoZIhvcNAQELBQADggIBAEUdXURnrp1/zzojhTDZIf9mk9I18HKr/cmdbjlAzt8vvtKJCEQGD8oK/HQBuYgOeUgV52k2N+bIKm1OkC/w7eNlHPgm+R6DgLNLlLUS7UsflPWk4s1OD50SHuOBpnprCjnvq45NmlcEguDe8Ms/Y5N15d8v5ektxbHNfnSs1/86EdawCNczLYWkhZ6zpN1QqLuS4zdFXfpoa1e5zTV5+eV4Zsay4pjY9SayOeoj9QyZcfUqwUSS8wu0ielYuy1bLe7OKzD9uY4vrQJBaJomvBs3/ZM9LMU9Y3nVvNPQ7XqNiSpwGhvkyp2h94+ssmU1JHpvAhs3Gsz9pcP29iPJbZ6T9r9zteh6+3CMwbZw3rAh63buoLIMIkmUxsSXZgWal/1tZzHfl+6dU/0mRcIWBZ8N4JmFK04+IFqIhfMQ97ZY95tFRzepz3sSEarpv1jowiQ0+DkyMMI+m/hCiF88FvRGbcyvdJ2lqAnnBKZ7tkftiiH+MfQtrlmktqdsNQztLDqtdyGD1WKDs0IbBIGPohI8+mR5HFRAcF90IRVnFALStR8DP/mBA6zCDzvzCgHoOdagyJ1VLAoIXBBRN7EO6ojFi17eqrYdkdE4qEVKPV1kOHq7YNpHoQCYCQyQ6dg05dK+AxmIH24HrEXf3Lslo1bNHbJ9tUUS2tVvTBxQGitK\r\n-----END CERTIFICATE-----\r\n";

        /// <summary>
        /// The segments stay in their encoded base64url form, so RawString and the signed data in
        /// ValidateSignature use the exact text from the input.
        /// </summary>
        private readonly string _header;
        private readonly string _payload;
        private readonly string _signature;

        /// <summary>
        /// Order only sets which key is tried first: Any stops at the first match, and any match
        /// gives true.
        /// </summary>
        private readonly string[] _publicKeys =
        {
            ProdPublicKey,
            QaPublicKey,
            DevPublicKey
        };

        private readonly string[] _publicCerts =
        {
            ProdPublicCaCert,
            QaPublicCaCert,
            DevPublicCaCert
        };

        /// <summary>
        /// Private, so instances come only from Create, which guarantees exactly three segments.
        /// </summary>
        private JwtToken(string header, string payload, string signature)
        {
            _header = header;
            _payload = payload;
            _signature = signature;
        }

        public static JwtToken Create(string token)
        {
            // Calling Split on a null token throws NullReferenceException before the format check.
            var token2 = token.Split('.');

            // "a.b.c" gives three parts and passes, and so does "..", whose empty parts only fail
            // later at decoding; "a.b" or "a.b.c.d" throws here.
            if (token2.Length != 3)
            {
                throw new ArgumentException("Invalid token format");
            }

            return new JwtToken(
                token2[0],
                token2[1],
                token2[2]);
        }

        /// <summary>
        /// Each call decodes and deserializes again, and it throws InvalidLicenceException when the
        /// header or payload is not JSON, so every method that calls it can throw the same way.
        /// </summary>
        public Payload Payload()
        {
            return JsonConvert.DeserializeObject<Payload>(Decode());
        }

        /// <summary>
        /// Returns the reformatted payload JSON, not the token text, and throws like Payload on an
        /// undecodable token.
        /// </summary>
        public override string ToString()
        {
            return Decode();
        }

        /// <summary>
        /// For a token from Create this equals the input string, because splitting on '.' into
        /// exactly three parts drops only the two dots added back here.
        /// </summary>
        public string RawString()
        {
            return _header + "." + _payload + "." + _signature;
        }

        /// <summary>
        /// The header is checked too, although only the payload is returned.
        /// </summary>
        private string Decode()
        {
            if (!IsValid())
            {
                throw new InvalidLicenceException("Access token is not valid json");
            }

            // JObject.ToString re-serializes the parsed payload, so the result is indented JSON
            // rather than the decoded bytes as they arrived.
            return JObject
                .Parse(Encoding.UTF8.GetString(Base64Decode(_payload)))
                .ToString();
        }

        /// <summary>
        /// Only checks that both segments decode and parse as JSON objects; the signature is not
        /// looked at here.
        /// </summary>
        private bool IsValid()
        {
            // Any exception, whether a bad base64 character, bad padding or invalid JSON, turns
            // into false instead of propagating.
            try
            {
                /* just decode to check for validity */
                JObject
                    .Parse(Encoding.UTF8.GetString(Base64Decode(_header)));

                JObject
                    .Parse(Encoding.UTF8.GetString(Base64Decode(_payload)));

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns base64url text into the standard alphabet and restores the padding that base64url
        /// omits, then decodes.
        /// </summary>
        private static Byte[] Base64Decode(String input)
        {
            var output = input;

            output = output.Replace('-', '+'); // 62nd char of encoding
            output = output.Replace('_', '/'); // 63rd char of encoding
            // Standard base64 needs a length that is a multiple of four: a 6-character segment has
            // remainder 2, gets "==" and becomes 8 characters; a 4-character segment is left as
            // is.
            switch (output.Length % 4) // Pad with trailing '='s
            {
                case 0:
                    break; // No pad chars in this case
                case 1:
                    output += "===";
                    break; // Three pad chars
                case 2:
                    output += "==";
                    break; // Two pad chars
                case 3:
                    output += "=";
                    break; // One pad char
                default:
                    throw new Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(output); // Standard base64 decoder
        }

        /// <summary>
        /// Signs over the encoded segments joined by '.', not over the decoded JSON, so the bytes
        /// must match what the issuer signed.
        /// </summary>
        public bool ValidateSignature()
        {
            /* validation for only the first valid PublicKey/PublicCaCerts will return */
            var dataToVerify =
                Encoding.UTF8.GetBytes(_header + "." + _payload);

            // A null or empty Cert selects the key path; any other value selects the certificate
            // path.
            if (!string.IsNullOrEmpty(Payload().Cert))
            {
                // The certificate in the payload is passed with each embedded CA certificate in
                // turn, and the payload is decoded again on each attempt.
                return _publicCerts.Any(delegate(
                    string publicCert)
                {
                    return
                        RsaUsingSha256.IsCertValid(
                            dataToVerify,
                            _signature,
                            publicCert,
                            Payload().Cert
                        );
                });
            }

            // Each key is paired with the same exponent; the result is false only when no key
            // verifies the signature.
            return
                _publicKeys.Any(delegate(
                    string key)
                {
                    return
                        RsaUsingSha256.IsValid(
                            dataToVerify,
                            _signature,
                            key,
                            PublicKeyExponent
                        );
                });
        }

        /// <summary>
        /// Needs both an any-container scope and a user hash; the machine hash is not consulted.
        /// </summary>
        public bool IsTestingPackageToken()
        {
            return IsAnyPackageToken() && IsForUser();
        }

        public bool IsAnyPackageToken()
        {
            // Scope.ToString gives the scope string, e.g. "deploy:any-container", matched with the
            // same casing. Either the deploy or the run scope is enough.
            return
                Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.DeployAnyContainer.ToString()) ||
                Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.RunAnyContainer.ToString());
        }

        /// <summary>
        /// The result depends wholly on Payload.IsValid; it throws rather than returning false when
        /// the token cannot be decoded.
        /// </summary>
        public bool IsFennetiaToken()
        {
            return Payload().IsValid();
        }

        /// <summary>
        /// Same exact-string scope test as IsAnyPackageToken, for the run-online scope only.
        /// </summary>
        public bool CanRunOnline()
        {
            return Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.RunOnline.ToString());
        }

        /// <summary>
        /// True only when the scope contains the run-offline scope string.
        /// </summary>
        public bool CanRunOffline()
        {
            return Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.RunOffline.ToString());
        }

        /// <summary>
        /// True only when the scope contains the deploy-online scope string.
        /// </summary>
        public bool CanDeployOnline()
        {
            return Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.DeployOnline.ToString());
        }

        /// <summary>
        /// True only when the scope contains the deploy-offline scope string.
        /// </summary>
        public bool CanDeployOffline()
        {
            return Payload().Scope.Contains(Fennetia.Container.Core.Licensing.Scope.DeployOffline.ToString());
        }

        /// <summary>
        /// Both hashes must be present; a token bound to only one of them gives false.
        /// </summary>
        public bool IsForUserAndMachine()
        {
            return IsForUser() && IsForMachine();
        }

        public bool IsForMachine()
        {
            // Only null counts as absent, so an empty Mhash string still marks the token as
            // machine-bound.
            return Payload().Mhash != null;
        }

        public bool IsForUser()
        {
            // As with Mhash, only null counts as absent, so an empty Uhash string still marks the
            // token as user-bound.
            return Payload().Uhash != null;
        }
    }
}
