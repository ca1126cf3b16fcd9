/*
 * Runs one licensing action for a package, chosen from the command line. Register binds flags to
 * the parser. Their callbacks store option state, put the chosen action in _executeMethod and
 * raise OnConfigured. Configure records the token files already in the package, and Execute then
 * runs the stored action. Locking either signs an offline token with a local certificate, or logs
 * in online, picks a partner and customer, finds or registers the package by hash, and saves an
 * access or refresh token. Unlocking saves a testing token. Both then delete the other recorded
 * token files, so Configure must run before Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Certificates;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.Customer;
using Fennetia.Container.Core.Licensing.DeployAccessTestToken;
using Fennetia.Container.Core.Licensing.DeployAccessToken;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Fennetia.Container.Core.Licensing.Partner;
using Fennetia.Container.Core.Licensing.PackageRegistrationRequest;
using Fennetia.Package.Management.Certificates;
using Fennetia.Package.Management.Packages;
using Fclp;
using Fclp.Internals.Extensions;
using log4net;
using X509Certificate = Fennetia.Package.Management.Certificates.X509Certificate;

namespace Fennetia.Package.Management
{
	/// <summary>
	/// Parsed option state lives in fields between parsing and Execute, so an instance holds the
	/// choices of a single command-line parse.
	/// </summary>
	public class LicensingWorkflow : ILicensingWorkflow
	{
		/// <summary>
		/// Parameterless action that a parser callback picks: lock, unlock or registration-request
		/// generation.
		/// </summary>
		private delegate void ExecuteMethod();

		private static readonly ILog Log = LogManager.GetLogger("LicensingWorkflow");

		private readonly IUserInteractionService _userInteractionService;
		private readonly IPartnerRepository _partnersApi;
		private readonly ICustomerRepository _customersApi;
		private readonly IDeployRefreshTokensRepository _deployRefreshTokensRepository;
		private readonly IRegisteredPackagesRepository _registeredPackagesRepository;
		private readonly IDeployAccessTestTokensRepository _deployAccessTestTokensRepository;
		private readonly IDeployAccessTokensRepository _deployAccessTokensRepository;
		private readonly IPackageDirectory _packageDirectory;
		private readonly IUserAuthentication _userAuthentication;
		/// <summary>
		/// Folder where token files are written and that log lines name; _packageDirectory is used
		/// separately for PackageId and the package hash.
		/// </summary>
		private readonly string _packageRootDirectory;

		private const long DefaultOfOneYearInSeconds = 3153600000L;
		/// <summary>
		/// _lockOnline is true by default. When --offline is also given, both flags are true, and
		/// LockPackage and Auth0AuthenticationToken test _lockOffline first, so offline wins.
		/// </summary>
		private bool _lockOnline;
		private bool _lockOffline;
		/// <summary>
		/// Only SaveDeployRefreshToken reads this, so it affects online locking only.
		/// </summary>
		private bool _isVdi;
		/// <summary>
		/// When set, both lock and unlock sign tokens locally with this certificate and skip TLS
		/// setup and login.
		/// </summary>
		private string _certificatePath;
		/// <summary>
		/// Stays null unless an action flag's callback runs, in which case Execute does nothing.
		/// </summary>
		private ExecuteMethod _executeMethod;
		/// <summary>
		/// Filled by Configure and read by LockPackage and UnlockPackage after they save a token,
		/// so it must be set before either runs.
		/// </summary>
		private IEnumerable<IPackageFile> _existingTokens;

		/// <summary>
		/// Starting with an empty handler means raising the event never finds a null delegate, even
		/// with no subscribers.
		/// </summary>
		public event EventHandler<EventArgs> OnConfigured = (c, e) => { };

		public LicensingWorkflow(IUserInteractionService userInteractionService,
			IPartnerRepository partnersApi,
			ICustomerRepository customersApi,
			IDeployRefreshTokensRepository deployRefreshTokensRepository,
			IRegisteredPackagesRepository registeredPackagesRepository,
			IDeployAccessTestTokensRepository deployAccessTestTokensRepository,
			IDeployAccessTokensRepository deployAccessTokensRepository,
			string packageRootDirectory,
			IPackageDirectory packageDirectory,
			IUserAuthentication userAuthentication)
		{
			_userInteractionService = userInteractionService;
			_partnersApi = partnersApi;
			_customersApi = customersApi;
			_deployRefreshTokensRepository = deployRefreshTokensRepository;
			_registeredPackagesRepository = registeredPackagesRepository;
			_deployAccessTestTokensRepository = deployAccessTestTokensRepository;
			_deployAccessTokensRepository = deployAccessTokensRepository;
			_packageRootDirectory = packageRootDirectory;
			_packageDirectory = packageDirectory;
			_userAuthentication = userAuthentication;
		}

		/// <summary>
		/// Called for every workflow, so a workflow whose flags were not given simply returns.
		/// </summary>
		public void Execute()
		{
			_executeMethod?.Invoke();
		}

		/// <summary>
		/// Wires each flag to a callback. Extra values after a flag go to a *Failed handler, which
		/// throws during parsing.
		/// </summary>
		public void Register(IFluentCommandLineParser commandLineParser)
		{
			commandLineParser.
				Setup<bool>('u', "Unlock")
				.CaptureAdditionalArguments(UnlockFailed)
				.Callback(u =>
				{
					// A false value leaves any action chosen earlier in place.
					if (!u) return;
					_executeMethod = UnlockPackage;
					OnConfigured?.Invoke(this, EventArgs.Empty);
				})
				.WithDescription(" - Unlocks the container and generates a deploy access token for testing");

			commandLineParser.
				Setup<bool>('l', "lock")
				.CaptureAdditionalArguments(LockFailed)
				.Callback(l =>
				{
					if (!l) return;
					_executeMethod = LockPackage;
					OnConfigured?.Invoke(this, EventArgs.Empty);
				})
				.WithDescription(" - Locks the container and generates a refresh token for production");

			// Defaults to true, so --lock on its own locks for online use.
			commandLineParser.
				Setup<bool>('o', "online")
				.SetDefault(true)
				.CaptureAdditionalArguments(LockFailed)
				.Callback(l => _lockOnline = l)
				.WithDescription(" - When supplied with the 'lock' flag, locks the package for an online environment.");

			// Defaults to false, so offline locking happens only when --offline is given.
			commandLineParser.
				Setup<bool>('f', "offline")
				.SetDefault(false)
				.CaptureAdditionalArguments(LockFailed)
				.Callback(l => _lockOffline = l)
				.WithDescription(" - When supplied with the 'lock' flag, locks the package for an offline environment.");

			commandLineParser.
				Setup<string>('r', "GenerateRegistrationRequest")
				.CaptureAdditionalArguments(GenerateRegistrationRequestFailed)
				.Callback(r =>
				{
					// A null or empty path chooses no action.
					if (String.IsNullOrEmpty(r)) return;
					_executeMethod = () => { GenerateContainerRegistrationRequest(r); };
					OnConfigured?.Invoke(this, EventArgs.Empty);
				})
				.WithDescription(" - Generates a container registration request for licensing at the specified path");

			commandLineParser.
				Setup<bool>('d', "vdi")
				.Callback(r =>
				{
					// The parsed value r is not read; any occurrence of the flag sets _isVdi.
					_isVdi = true;
					OnConfigured?.Invoke(this, EventArgs.Empty);
				})
				.WithDescription(" - When supplied with the 'lock' flag, locks the container for usage in VDI environments");

			commandLineParser.
				Setup<string>('c', "CertificatePath")
				.Callback(c =>
				{
					// Checked during parsing, so a missing certificate file aborts before any
					// action runs.
					if (!File.Exists(c))
					{
						throw new InvalidLicenceException($"The certificate '{c}' is invalid or does not exist.");
					}

					_certificatePath = c;
					OnConfigured?.Invoke(this, EventArgs.Empty);
				})
				.WithDescription(" - When supplied with the 'lock' or 'unlock' flag, creates offline tokens using the supplied signing certificate.");
		}

		/// <summary>
		/// Registers both token naming conventions under the Tokens tag, so that
		/// Files(PackageTag.Tokens) returns refresh and access token files. It returns Success in
		/// every case.
		/// </summary>
		public ValidationResult Configure(IPackageDirectory packageDirectory)
		{
			packageDirectory.RegisterFiles(DeployRefreshTokenFile.NameConvention, new List<PackageTag> { PackageTag.Tokens });
			packageDirectory.RegisterFiles(DeployAccessTokenFile.NameConvention, new List<PackageTag> { PackageTag.Tokens });
			_existingTokens = packageDirectory.Files(PackageTag.Tokens);
			return ValidationResult.Success;
		}

		private void LockPackage()
		{
			Log.Info($"Locking Package located at: {_packageRootDirectory}");

			var newTokenPath = string.Empty;

			// The certificate route needs no login, partner or customer, and writes an access
			// token rather than a refresh token.
			if (_certificatePath != null)
			{
				var deployAccessToken = LockPackageViaCertificate();
				newTokenPath = SaveDeployAccessToken(deployAccessToken);
			}
			else
			{
				Tls.SetVersionToLatest();
				// Login happens first because each later lookup takes the token. Customers are
				// scoped by partner Id, and the registration by both Ids.
				var auth0AuthenticationToken = Auth0AuthenticationToken();
				var partner = Partner(auth0AuthenticationToken);
				var customer = Customer(auth0AuthenticationToken, partner);
				var registeredPackage = RegisteredContainer(auth0AuthenticationToken, partner, customer);

				// If neither flag is true, no token is saved and newTokenPath stays empty.
				if (_lockOffline)
				{
					var deployAccessToken = _deployAccessTokensRepository.Create(auth0AuthenticationToken, partner.Id, customer.Id, registeredPackage.Id);
					newTokenPath = SaveDeployAccessToken(deployAccessToken);
				}
				else if (_lockOnline)
				{
					newTokenPath = SaveDeployRefreshToken(auth0AuthenticationToken, partner, customer, registeredPackage);
				}
			}

			// SaveDeployAccessToken and SaveDeployRefreshToken return a bare file name. Every
			// recorded token file whose name differs from it is deleted, so only the new token
			// remains. With an empty newTokenPath, all of them are deleted.
			_existingTokens.Where(t => !t.FileName().Equals(newTokenPath)).ForEach(t => t.Delete());
		}

		private void UnlockPackage()
		{
			Log.Info($"Unlocking Package located at: {_packageRootDirectory}");

			string deployAccessToken;
			if (_certificatePath != null)
			{
				// Same certificate loading and validation as LockPackageViaCertificate, but it
				// builds a different payload.
				_userInteractionService.WriteLine("Please provide password for signing certificate:");
				var password = _userInteractionService.ReadLineWithHiddenFeedback();

				var certificate = new X509Certificate(_certificatePath, password);
				var certificateFile = new X509CertificateFile(certificate);

				var certificateCheck = certificateFile.Validate();
				if (certificateCheck != ValidationResult.Success)
				{
					throw new InvalidLicenceException($"Unable to unlock the Package as the certificate provided is not valid for the following reason(s):{string.Join(Environment.NewLine, certificateCheck.ValidationMessages)}");
				}

				// Unlike the lock payload, this one expires from a date seven days ahead, carries
				// no package hash, and grants the any-container scopes used for testing.
				var jwtPayloadBuilder = JwtPayloadBuilder.Create()
					.WithIssuer(certificateFile.CertificateMetadata().Issuer)
					.WithAudience(certificateFile.CertificateMetadata().Audience)
					.WithSubject(certificateFile.CertificateMetadata().UserId)
					.WithExpiry(DateTime.Now.AddDays(7).NextMidnight())
					.WithCustomer(certificateFile.CertificateMetadata().CustomerId, certificateFile.CertificateMetadata().CustomerName)
					.WithPackageId(_packageDirectory.PackageId)
					.WithScope(Scope.DeployAnyContainer, Scope.RunAnyContainer);

				deployAccessToken = JwsBuilder.Create(certificate).WithPayload(jwtPayloadBuilder.Payload()).Encode();
			}
			else
			{
				Tls.SetVersionToLatest();
				// This separate login asks only for the test-token scope, not the partner,
				// customer and registration scopes that locking needs.
				string auth0AuthenticationToken = _userAuthentication.AuthenticationToken(
					UserAuthentication.WriteDeployAccessTestTokenScope);

				deployAccessToken =
					_deployAccessTestTokensRepository.Create(auth0AuthenticationToken, _packageDirectory.PackageId);
			}

			// For PackageId 42 this gives "deploy-access-testing-42.token", the name used again in
			// the deletion below.
			var deployAccessTestTokenFileName = $"deploy-access-testing-{_packageDirectory.PackageId}.token";
			var filePathToken = Path.Combine(_packageRootDirectory, deployAccessTestTokenFileName);

			new DeployAccessTokenFile(filePathToken).Save(deployAccessToken);
			Log.Info($"Deploy access testing token saved to {filePathToken} successfully.");

			_existingTokens.Where(t => !t.FileName().Equals(deployAccessTestTokenFileName)).ForEach(t => t.Delete());
		}

		private void GenerateContainerRegistrationRequest(string generateRegistrationRequestPath)
		{
			Log.Info($"Generating Package Registration request for package located at: {_packageRootDirectory}");
			string path;

			try
			{
				// GetFullPath throws on malformed paths. Any such error is rethrown as an
				// ArgumentException that names the given path.
				path = Path.GetFullPath(generateRegistrationRequestPath);
			}
			catch (Exception)
			{
				throw new ArgumentException($"{generateRegistrationRequestPath} is not a valid save path. Could not generate a container registration request.");
			}

			// The path must be an existing directory, because the request is written inside it.
			if (!Directory.Exists(path))
			{
				throw new DirectoryNotFoundException($"{path} does not exist.");
			}

			// Passes the current package hash and Id together with the resolved folder; Run
			// produces the request.
			var generateContainerRegistrationRequest =
				new GeneratePackageRegistrationRequest(_packageDirectory.HashFunc.Invoke(),
					_packageDirectory.PackageId, path);
			generateContainerRegistrationRequest.Run();
		}

		/// <summary>
		/// Lists the partners the token can read and offers their names as suggestions. The typed
		/// name is matched ignoring case, so "north" selects "North". An unknown name throws, and
		/// Single also throws if two partners share that name in any casing.
		/// </summary>
		private PartnerDto Partner(string auth0AuthenticationToken)
		{
			var partners = _partnersApi.Partners(auth0AuthenticationToken);
			var partnerNames = partners.Select(p => p.Name).ToList();

			_userInteractionService.WriteLine("Partner name: ");
			var partnerName = _userInteractionService.ReadLineWithSuggestions(partnerNames);

			if (!partners.Any(c => c.Name.Equals(partnerName, StringComparison.OrdinalIgnoreCase)))
			{
				throw new Exception($"Partner '{partnerName}' not found.");
			}

			return partners.Single(p => p.Name.Equals(partnerName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Same prompt and match as Partner, but only among the chosen partner's customers. The
		/// error message names the partner and its Id.
		/// </summary>
		private CustomerDto Customer(string auth0AuthenticationToken, PartnerDto partner)
		{
			var customers = _customersApi.Customers(auth0AuthenticationToken, partner.Id);
			var customerNames = customers.Select(p => p.Name).ToList();

			_userInteractionService.WriteLine("Customer name: ");
			var customerName = _userInteractionService.ReadLineWithSuggestions(customerNames);

			if (!customers.Any(c => c.Name.Equals(customerName, StringComparison.OrdinalIgnoreCase)))
			{
				throw new Exception($"Customer '{customerName}' not found for partner '{partner.Name}' (Id: '{partner.Id}').");
			}

			return customers.Single(c => c.Name.Equals(customerName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Asks for the partner, customer and registration scopes, plus one write scope for the
		/// token kind. With --offline the request ends in WriteDeployAccessTokenScope; otherwise,
		/// with the online default, it ends in WriteDeployRefreshTokenScope.
		/// </summary>
		private string Auth0AuthenticationToken()
		{
			// The trailing space separates the token scope appended below.
			var scope = new StringBuilder($"{UserAuthentication.ReadPartnersScope} {UserAuthentication.ReadCustomersScope} {UserAuthentication.WriteContainerRegistrationsScope} {UserAuthentication.ReadContainerRegistrationsScope} ");

			if (_lockOffline)
			{
				scope.Append(UserAuthentication.WriteDeployAccessTokenScope);
			}
			else if (_lockOnline)
			{
				scope.Append(UserAuthentication.WriteDeployRefreshTokenScope);
			}

			return _userAuthentication.AuthenticationToken(scope.ToString());
		}

		/// <summary>
		/// Looks for an existing registration whose ContainerHash equals the current package hash
		/// and registers the package only if none matches. A changed package hash therefore leads
		/// to a new registration, and more than one match makes Single throw.
		/// </summary>
		private RegisteredPackageResponseDto RegisteredContainer(string auth0AuthenticationToken, PartnerDto partner, CustomerDto customer)
		{
			var registeredPackages = _registeredPackagesRepository.RegisteredPackages(auth0AuthenticationToken, partner.Id, customer.Id);
			var containerRegistrationRequest = new PackageRegistrationRequestDto { ContainerId = _packageDirectory.PackageId, ContainerHash = _packageDirectory.HashFunc.Invoke() };
			if (!registeredPackages.Any(c => c.ContainerHash.Equals(_packageDirectory.HashFunc.Invoke())))
			{
				return _registeredPackagesRepository.Register(auth0AuthenticationToken, partner.Id, customer.Id, containerRegistrationRequest);
			}

			return registeredPackages.Single(c => c.ContainerHash.Equals(_packageDirectory.HashFunc.Invoke()));
		}

		private string SaveDeployRefreshToken(string auth0AuthenticationToken, PartnerDto partner, CustomerDto customer, RegisteredPackageResponseDto registeredPackage)
		{
			DeployRefreshTokenResponseDto deployRefreshToken;

			// For VDI the request DTO turns on the VDI flag and user SID hash validation and sets
			// the token lifetime from DefaultOfOneYearInSeconds. Otherwise the repository overload
			// without a request is used.
			if (_isVdi)
			{
				DeployRefreshTokenRequestDto deployRefreshTokenRequest = new DeployRefreshTokenRequestDto()
				{
					IsVdiToken = _isVdi,
					ShouldValidateUserSidHash = _isVdi,
					DeployTokenExpirationInSeconds = DefaultOfOneYearInSeconds
				};

				deployRefreshToken = _deployRefreshTokensRepository.Create(auth0AuthenticationToken, partner.Id, customer.Id, registeredPackage.Id, deployRefreshTokenRequest);
			}
			else
			{
				deployRefreshToken = _deployRefreshTokensRepository.Create(auth0AuthenticationToken, partner.Id, customer.Id, registeredPackage.Id);
			}

			// Returns the bare file name, not the full path, because LockPackage compares it with
			// token file names.
			var fileName = $"deploy-refresh-{_packageDirectory.PackageId}.token";
			var filePath = Path.Combine(_packageRootDirectory, fileName);
			new DeployRefreshTokenFile(filePath).Save(deployRefreshToken.RefreshToken);
			Log.Info($"Deploy refresh token saved to {filePath} successfully.");
			return fileName;
		}

		private string SaveDeployAccessToken(string deployAccessToken)
		{
			var fileName = $"deploy-access-{_packageDirectory.PackageId}.token";
			var filePath = Path.Combine(_packageRootDirectory, fileName);
			new DeployAccessTokenFile(filePath).Save(deployAccessToken);
			Log.Info($"Deploy access token saved to {filePath} successfully.");

			return fileName;
		}

		/// <summary>
		/// Prompts for the certificate password, then stops with every validation message if the
		/// certificate fails validation. The signed payload uses the certificate's expiry and
		/// includes the package hash and offline scopes.
		/// </summary>
		private string LockPackageViaCertificate()
		{
			_userInteractionService.WriteLine("Please provide password for signing certificate:");
			var password = _userInteractionService.ReadLineWithHiddenFeedback();

			var certificate = new X509Certificate(_certificatePath, password);
			var certificateFile = new X509CertificateFile(certificate);

			var certificateCheck = certificateFile.Validate();
			if (certificateCheck != ValidationResult.Success)
			{
				throw new InvalidLicenceException($"Unable to lock the Package as the certificate provided is not valid for the following reason(s):{string.Join(Environment.NewLine, certificateCheck.ValidationMessages)}");
			}

			var jwtPayloadBuilder = JwtPayloadBuilder.Create()
				.WithIssuer(certificateFile.CertificateMetadata().Issuer)
				.WithAudience(certificateFile.CertificateMetadata().Audience)
				.WithSubject(certificateFile.CertificateMetadata().UserId)
				.WithCustomer(certificateFile.CertificateMetadata().CustomerId, certificateFile.CertificateMetadata().CustomerName)
				.WithExpiry(certificate.ExpiryTime())
				.WithPackageId(_packageDirectory.PackageId)
				.WithPackageHash(_packageDirectory.HashFunc.Invoke())
				.WithScope(Scope.DeployOffline, Scope.RunOffline);

			return JwsBuilder.Create(certificate).WithPayload(jwtPayloadBuilder.Payload()).Encode();
		}

		/// <summary>
		/// Throws during parsing when extra values follow --unlock.
		/// </summary>
		private static void UnlockFailed(IEnumerable<string> args)
		{
			throw new Exception("Invalid argument: Unlock can not be used in combination with any other flags.");
		}

		/// <summary>
		/// Used for --lock, --online and --offline, so extra values after any of these end parsing.
		/// </summary>
		private static void LockFailed(IEnumerable<string> args)
		{
			throw new Exception("Invalid argument: Lock should only be used in conjunction with '--online', or '--VDI'.");
		}

		/// <summary>
		/// Throws when more than one value follows the registration request flag.
		/// </summary>
		private static void GenerateRegistrationRequestFailed(IEnumerable<string> args)
		{
			throw new Exception("Invalid argument: GenerateRegistrationRequest should only have one path supplied.");
		}
	}
}
