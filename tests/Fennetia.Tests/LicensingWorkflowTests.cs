/*
 * Drives the licensing workflow in process against temporary package folders and checks which
 * token files it leaves and what they hold. Each test writes chmetadata.json, calls Run with a
 * ScriptedUser whose answers are used in prompt order, then inspects the folder's *.token files.
 * Certificate tests sign tokens locally from a TestCertificate. Online tests point every service
 * URL at a Listener that answers by method and path and records each request as method, path,
 * Authorization header and body. Failure tests check the exception message and that no token file
 * was written.
 */
using System;
using System.IO;
using System.Linq;
using Fclp;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.DeployAccessTestToken;
using Fennetia.Package.Management;
using Fennetia.Package.Management.AccessTokens;
using Fennetia.Package.Management.Authorisation;
using Fennetia.Package.Management.Certificates;
using Fennetia.Package.Management.Customers;
using Fennetia.Package.Management.Packages;
using Fennetia.Package.Management.Partners;
using Fennetia.Package.Management.RefreshTokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fennetia.Tests
{
    /// <summary>
    /// Lock and unlock, through the licensing workflow wired and parsed as Program does, with a
    /// scripted user at its prompts.
    /// </summary>
    public class LicensingWorkflowTests
    {
        private const string Id = "locked-package";

        private static void Run(string packageFolder, ScriptedUser user, params string[] args)
        {
            // Every repository and the authorisation API take their base URLs from the folder's
            // chmetadata.json, so a test redirects all traffic through the baseUrl it passes to
            // WriteMetadata.
            var packageDirectory = new PackageDirectory(packageFolder);
            var workflow = new LicensingWorkflow(user,
                new PartnersRepository(packageDirectory.UsageReportingRootUrl),
                new CustomersRepository(packageDirectory.UsageReportingRootUrl),
                new DeployRefreshTokensRepository(packageDirectory.LicensingUrl),
                new RegisteredPackagesRepository(packageDirectory.LicensingUrl),
                new DeployAccessTestTokensRepository(packageDirectory.LicensingUrl),
                new DeployAccessTokensRepository(packageDirectory.LicensingUrl),
                packageFolder,
                packageDirectory,
                new UserAuthentication(user, new AuthorisationApi(packageDirectory.AuthUrl), packageDirectory.Metadata.ContainersApiAudience, packageDirectory.Metadata.BillingClientId));
            // Configure comes first, then the options are registered and parsed, and Execute runs
            // last so it acts on the parsed args; Execute's exceptions leave Run, which is how
            // failing tests catch them.
            workflow.Configure(packageDirectory);
            var parser = new FluentCommandLineParser { IsCaseSensitive = false };
            workflow.Register(parser);
            parser.Parse(args);
            workflow.Execute();
        }

        /// <summary>
        /// The tests read claims such as chash, scope, conid and exp from this object, so the
        /// token's text form parses as JSON holding its payload.
        /// </summary>
        private static JObject Payload(string token)
        {
            return JObject.Parse(JwtToken.Create(token).ToString());
        }

        [Fact]
        public void Lock_with_a_certificate_saves_an_offline_token_bound_to_the_hash_that_the_container_refuses()
        {
            using (var package = new TempFolder())
            using (var certificates = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, Id);
                // The older refresh token file shows that locking leaves only the new access token
                // among the folder's token files.
                File.WriteAllText(package.File("deploy-refresh-older.token"), "older");
                // The single scripted answer is the certificate password, asked for at the prompt
                // checked below.
                var user = new ScriptedUser("secret");

                Run(package.Path, user, "-l", "-c", TestCertificate.Create(certificates.File("signing.pfx"), "secret"));

                Assert.Equal(new[] { "deploy-access-locked-package.token" }, Directory.GetFiles(package.Path, "*.token").Select(Path.GetFileName));
                var token = File.ReadAllText(package.File("deploy-access-locked-package.token"));
                var payload = Payload(token);
                // The hash is computed after the token file exists; this matches because, as the
                // registration test in ToolTests shows, a token file does not change HashFunc.
                Assert.Equal(new PackageDirectory(package.Path).HashFunc(), (string)payload["chash"]);
                Assert.Equal("deploy:offline run:offline", (string)payload["scope"]);
                Assert.Equal(Id, (string)payload["conid"]);
                Assert.Contains("Please provide password for signing certificate:", user.Shown);
                // The same token handed to the container's licence retrieval fails the signature
                // check, so an offline token from a test certificate grants no licence.
                var refused = Assert.Throws<InvalidLicenceException>(() => new AccessTokenLicenceRetrievalService(JwtToken.Create(token)).Licence(DeploymentScope.User));
                Assert.Equal("The provided token has an invalid signature.", refused.Message);

                // A builder signs with its own certificate even when another was created after it.
                var signing = new Fennetia.Package.Management.Certificates.X509Certificate(certificates.File("signing.pfx"), "secret");
                // signedAlone comes from a builder with no later builder; the equality below also
                // needs Encode to give the same text for the same certificate each time.
                var signedAlone = JwsBuilder.Create(signing).Encode();
                var builder = JwsBuilder.Create(signing);
                JwsBuilder.Create(new Fennetia.Package.Management.Certificates.X509Certificate(TestCertificate.Create(certificates.File("other.pfx"), "secret"), "secret"));
                Assert.Equal(signedAlone, builder.Encode());
            }
        }

        [Fact]
        public void Unlock_with_a_certificate_saves_a_testing_token_for_any_container_for_seven_days()
        {
            using (var package = new TempFolder())
            using (var certificates = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, Id);
                // A stale deploy-access token file is put in place to show that unlocking removes
                // it.
                File.WriteAllText(package.File("deploy-access-locked-package.token"), "older");

                Run(package.Path, new ScriptedUser("secret"), "-u", "-c", TestCertificate.Create(certificates.File("signing.pfx"), "secret"));

                Assert.Equal(new[] { "deploy-access-testing-locked-package.token" }, Directory.GetFiles(package.Path, "*.token").Select(Path.GetFileName));
                var token = JwtToken.Create(File.ReadAllText(package.File("deploy-access-testing-locked-package.token")));
                Assert.True(token.IsAnyPackageToken());
                // exp, read as a long, must equal NextMidnight applied to the time seven days
                // after now.
                Assert.Equal(DateTime.Now.AddDays(7).NextMidnight(), (long)Payload(token.RawString())["exp"]);
            }
        }

        [Fact]
        public void A_certificate_that_fails_the_check_writes_nothing_and_maps_to_minus_25()
        {
            using (var package = new TempFolder())
            using (var certificates = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, Id);
                // validDays -1 puts NotAfter one day ago and NotBefore two days ago, so the
                // certificate is well formed but expired.
                var expired = TestCertificate.Create(certificates.File("expired.pfx"), "secret", validDays: -1);
                // This name keeps issuer and subject equal but drops the OU part that the default
                // name holds.
                var issuerWithoutOu = TestCertificate.Create(certificates.File("short.pfx"), "secret", "CN=customer-1, O=fennetia.com");

                // missing.pfx is never created, so the third case covers a path that does not
                // exist.
                foreach (var (certificate, reason) in new[] { (expired, "Signing certificate is expired."), (issuerWithoutOu, "Invalid signing certificate."), (certificates.File("missing.pfx"), "is invalid or does not exist") })
                {
                    var failure = Assert.Throws<InvalidLicenceException>(() => Run(package.Path, new ScriptedUser("secret"), "-l", "-c", certificate));

                    Assert.Contains(reason, failure.Message);
                    Assert.Equal(-25, Errors.Map(failure));
                    // Checked after every case, so no failing certificate may leave a token file
                    // behind.
                    Assert.Empty(Directory.GetFiles(package.Path, "*.token"));
                }
            }
        }

        [Theory]
        [InlineData(new[] { "-l" }, "deploy-refresh-locked-package.token", "POST /licensing/Partners/p1/Customers/c1/RegisteredContainers/r1/DeployRefreshTokens Bearer signed-in")]
        [InlineData(new[] { "-l", "-f" }, "deploy-access-locked-package.token", "POST /licensing/Partners/p1/Customers/c1/RegisteredContainers/r1/DeployAccessTokens Bearer signed-in")]
        [InlineData(new[] { "-l", "-d" }, "deploy-refresh-locked-package.token", "\"IsVdiToken\":true")]
        public void Lock_online_signs_in_picks_partner_and_customer_registers_the_package_and_saves_the_token(string[] args, string tokenFile, string tokenRequest)
        {
            using (var package = new TempFolder())
            {
                // Assigned only once the listener's URL is in the metadata, because the hash
                // depends on chmetadata.json, which holds that URL.
                var hash = string.Empty;
                using (var services = new Listener((request, body) =>
                {
                    // The script answers each step of an online lock in turn: sign in, list
                    // partners, list customers, find no registered container, register one as r1,
                    // then issue a token; anything else gets 404.
                    switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                    {
                        case "POST /oauth/token": return (200, "{\"access_token\":\"signed-in\"}");
                        case "GET /usage/Partners": return (200, "[{\"Id\":\"p1\",\"Name\":\"Partner One\"}]");
                        case "GET /usage/Partners/p1/Customers": return (200, "[{\"Id\":\"c1\",\"Name\":\"Customer One\"}]");
                        case "GET /licensing/Partners/p1/Customers/c1/RegisteredContainers": return (200, "[]");
                        case "POST /licensing/Partners/p1/Customers/c1/RegisteredContainers": return (200, "{\"Id\":\"r1\"}");
                        // Refresh tokens come back wrapped in JSON and access tokens as bare text,
                        // yet each case must save the file content issued-token.
                        case "POST /licensing/Partners/p1/Customers/c1/RegisteredContainers/r1/DeployRefreshTokens": return (200, "{\"RefreshToken\":\"issued-token\"}");
                        case "POST /licensing/Partners/p1/Customers/c1/RegisteredContainers/r1/DeployAccessTokens": return (200, "issued-token");
                        default: return (404, "unexpected");
                    }
                }))
                {
                    Packages.WriteMetadata(package.Path, Id, baseUrl: services.BaseUrl);
                    hash = new PackageDirectory(package.Path).HashFunc();

                    // Answers follow prompt order: email, password, partner, customer; the
                    // lower-case partner name still selects p1, so that match ignores case.
                    Run(package.Path, new ScriptedUser("user@example.com", "password", "partner one", "Customer One"), args);

                    Assert.Equal("issued-token", File.ReadAllText(package.File(tokenFile)));
                    Assert.Contains(services.Requests, r => r.StartsWith("POST /oauth/token") && r.Contains("\"username\": \"user@example.com\""));
                    // Checks that the registration carries the bearer token from sign-in and the
                    // folder hash in its body.
                    Assert.Contains(services.Requests, r => r.StartsWith("POST /licensing/Partners/p1/Customers/c1/RegisteredContainers Bearer signed-in") && r.Contains(hash));
                    // For -d the token request is told apart by IsVdiToken true in its body rather
                    // than by its path.
                    Assert.Contains(services.Requests, r => r.Contains(tokenRequest));
                }
            }
        }

        [Fact]
        public void Unlock_online_saves_the_testing_token_the_licensing_service_issues()
        {
            using (var package = new TempFolder())
            using (var services = new Listener((request, body) =>
                request.Url.AbsolutePath == "/oauth/token" ? (200, "{\"access_token\":\"signed-in\"}") : (200, "issued-test-token")))
            {
                Packages.WriteMetadata(package.Path, Id, baseUrl: services.BaseUrl);

                Run(package.Path, new ScriptedUser("user@example.com", "password"), "-u");

                Assert.Equal("issued-test-token", File.ReadAllText(package.File("deploy-access-testing-locked-package.token")));
                // The testing token request is the last call; its Authorization scheme is lower
                // case, unlike the Bearer of the lock requests, and its body names only the
                // container id.
                Assert.Equal("POST /licensing/DeployAccessTestTokens bearer signed-in {\"ContainerId\":\"locked-package\"}", services.Requests.Last());
            }
        }

        [Fact]
        public void A_licence_server_that_refuses_fails_the_lock_and_writes_no_token()
        {
            using (var package = new TempFolder())
            using (var services = new Listener((request, body) =>
                request.Url.AbsolutePath == "/oauth/token" ? (200, "{\"access_token\":\"signed-in\"}") : (403, "refused")))
            {
                Packages.WriteMetadata(package.Path, Id, baseUrl: services.BaseUrl);

                // ThrowsAny accepts any exception type, so only the message ties the failure to
                // the partner listing.
                var failure = Assert.ThrowsAny<Exception>(() => Run(package.Path, new ScriptedUser("user@example.com", "password"), "-l"));

                Assert.Contains("Status code: Forbidden. Content: refused. Could not get Partners.", failure.Message);
                Assert.Empty(Directory.GetFiles(package.Path, "*.token"));
            }
        }
    }
}
