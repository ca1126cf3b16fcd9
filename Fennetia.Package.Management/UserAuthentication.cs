/*
 * Gets a licensing access token for a requested set of scopes by asking the user for email and
 * password and passing them to the authorisation API. The API call also receives the audience and
 * client id fixed at construction. LicensingWorkflow joins these scope constants with spaces into
 * one string when locking, or passes the test-token scope alone when unlocking.
 */
using log4net;

namespace Fennetia.Package.Management
{
    public class UserAuthentication : Container.Core.Licensing.IUserAuthentication
    {
        /// <summary>
        /// The scopes a token can be asked for; LicensingWorkflow builds its requests from them.
        /// </summary>
        public const string WriteDeployAccessTestTokenScope = "write:deploy-access-test-tokens";
        public const string WriteDeployRefreshTokenScope = "write:deploy-refreshtokens";
        public const string WriteDeployAccessTokenScope = "write:deploy-accesstokens";
        public const string ReadPartnersScope = "read:partners";
        public const string ReadCustomersScope = "read:customers";
        public const string WriteContainerRegistrationsScope = "write:container-registrations";
        public const string ReadContainerRegistrationsScope = "read:container-registrations";

        private static readonly ILog Log = LogManager.GetLogger("UserAuthentication");

        private readonly Container.Core.IUserInteractionService _userInteractionService;
        private readonly Container.Core.Licensing.IAuthorisationApi _authApi;
        private readonly string _apiAudience;
        private readonly string _billingClientId;

        public UserAuthentication(Container.Core.IUserInteractionService userInteractionService, Container.Core.Licensing.IAuthorisationApi authApi, string apiAudience, string billingClientId)
        {
            _userInteractionService = userInteractionService;
            _authApi = authApi;
            _apiAudience = apiAudience;
            _billingClientId = billingClientId;
        }

        /// <summary>
        /// Prompts on every call, so a flow that logs in twice asks for credentials twice. The
        /// password is read with hidden feedback, and only the email appears in the log.
        /// </summary>
        public string AuthenticationToken(string requestedScopes)
        {
            _userInteractionService.WriteLine("Please provide your email and password to access the licensing service");
            _userInteractionService.Write("Email: ");
            var userEmail = _userInteractionService.ReadLine();
            _userInteractionService.Write("Password: ");
            var userPassword = _userInteractionService.ReadLineWithHiddenFeedback();

            Log.Info($"Logging in as {userEmail}, please wait");
            // Exceptions from the authorisation API are not caught here, so a failed login skips
            // the success log line and reaches the caller.
            var accessToken = _authApi.AccessToken(userEmail, userPassword, requestedScopes, _apiAudience, _billingClientId);
            Log.Info($"Logged in as {userEmail} successfully");

            return accessToken;
        }
    }
}
