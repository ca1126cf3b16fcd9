/*
 * Chooses which licensing workflow a package directory gets, based on whether chmetadata.json
 * exists in it. With the file, the management path reads URLs and identifiers from a
 * PackageDirectory, builds user authentication and six API repositories, and hands them with one
 * console interaction service to a LicensingWorkflow that it configures before returning. Without
 * the file, the management path returns a workflow that does nothing. The verification path
 * returns a VerificationWorkflow in both cases, taking its licensing and usage-reporting URLs from
 * the package directory or else from a new PackageMetadata.
 */
using System.IO;
using Fennetia.Package.Management.AccessTokens;
using Fennetia.Package.Management.Authorisation;
using Fennetia.Package.Management.Customers;
using Fennetia.Package.Management.Packages;
using Fennetia.Package.Management.Partners;
using Fennetia.Package.Management.RefreshTokens;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Licensing.DeployAccessTestToken;
using Fennetia.Container.Core.Metadata;
using Fennetia.Package.Management.Ping;

namespace Fennetia.Package.Management
{
    public static class LicensingWorkflowBuilder
    {
        public static ILicensingWorkflow LicensingManagementWorkflow(string sourceDirectory)
        {
            if (File.Exists(Path.Combine(sourceDirectory, "chmetadata.json")))
            {
                var packageDirectory = new PackageDirectory(sourceDirectory);

                // The same console service instance serves both the authentication prompts and the
                // workflow.
                var userInteractionService = new ConsoleInteractionService();
                var userAuthentication = new UserAuthentication(
                    userInteractionService,
                    new AuthorisationApi(packageDirectory.AuthUrl),
                    packageDirectory.Metadata.ContainersApiAudience,
                    packageDirectory.Metadata.BillingClientId);

                // Partners and customers use the usage-reporting root URL; the four token and
                // package repositories below use the licensing URL.
                var partnersRepository = new PartnersRepository(packageDirectory.UsageReportingRootUrl);
                var customersRepository = new CustomersRepository(packageDirectory.UsageReportingRootUrl);
                var deployRefreshTokensRepository = new DeployRefreshTokensRepository(packageDirectory.LicensingUrl);
                var registeredPackagesRepository = new RegisteredPackagesRepository(packageDirectory.LicensingUrl);
                var deployAccessTestTokensRepository = new DeployAccessTestTokensRepository(packageDirectory.LicensingUrl);
                var deployAccessTokensRepository = new DeployAccessTokensRepository(packageDirectory.LicensingUrl);

                var licensingWorkflow = new LicensingWorkflow(
                    userInteractionService,
                    partnersRepository,
                    customersRepository,
                    deployRefreshTokensRepository,
                    registeredPackagesRepository,
                    deployAccessTestTokensRepository,
                    deployAccessTokensRepository,
                    sourceDirectory,
                    packageDirectory,
                    userAuthentication);

                // Configure runs with the same package directory before the workflow is handed
                // out, so callers receive it already configured.
                licensingWorkflow.Configure(packageDirectory);

                return licensingWorkflow;
            }

            // Never returns null: without metadata the result is a workflow whose Execute and
            // Register are empty.
            return new EmptyLicensingWorkflow();
        }

        public static ILicensingWorkflow LicensingVerificationWorkflow(string sourceDirectory)
        {
            if (File.Exists(Path.Combine(sourceDirectory, "chmetadata.json")))
            {
                var packageDirectory = new PackageDirectory(sourceDirectory);

                var licensingVerificationRepository = new VerificationRepository(packageDirectory.LicensingUrl);
                // The two repositories share a type and differ only in their base URL.
                var usageReportingVerificationRepository = new VerificationRepository(packageDirectory.UsageReportingRootUrl);

                return new VerificationWorkflow(licensingVerificationRepository, usageReportingVerificationRepository);
            }
            // No metadata file, so the URLs come from a freshly constructed PackageMetadata
            // instead of the directory.
            var metadata = new PackageMetadata();

            var defaultLicensingVerificationRepository = new VerificationRepository(metadata.LicensingUrl);
            var defaultUsageReportingVerificationRepository = new VerificationRepository(metadata.UsageReportingRootUrl);

            return new VerificationWorkflow(defaultLicensingVerificationRepository, defaultUsageReportingVerificationRepository);
        }
    }
}
