/*
 * Turns a JWT access token's payload into a licence: the space-separated scope claim decides
 * whether deploy and run are allowed, online or offline, and the payload's hashes and identifiers
 * are compared with a caller's machine, user and container. Four static factories choose whether
 * the machine and user checks need an exact hash match or accept any value. The payload is read
 * once in the private constructor, and later checks only compare the stored fields. Store and
 * RecordUsage hand the original token on to the given store.
 */
using System;
using System.Linq;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing
{
    public class SpecificLicence : ILicence
    {
        private readonly string[] _scopes;
        private readonly string _containerId;
        private readonly string _containerHash;
        private readonly string _machineHash;
        private readonly string _userHash;
        private readonly string _expiry;
        private const string OnlineDeployScope = "deploy:online";
        private const string OfflineDeployScope = "deploy:offline";
        private const string OnlineRunScope = "run:online";
        private const string OfflineRunScope = "run:offline";
        private readonly HashMatchStrategy _machineHashMatch;
        private readonly HashMatchStrategy _userHashMatchStrategy;
        private readonly JwtToken _accessToken;

        /// <summary>
        /// The caller's value comes first and the licence's value second.
        /// </summary>
        private delegate bool HashMatchStrategy(string sidHash, string licencehash);

        private static HashMatchStrategy AnyHash { get { return (sidHash, licencehash) => true; } }
        /// <summary>
        /// Ordinal, case-sensitive comparison, unlike the case-insensitive container id check.
        /// </summary>
        private static HashMatchStrategy SpecificHash { get { return (sidHash, licencehash) => sidHash.Equals(licencehash); } }

        public static SpecificLicence PackageSpecificLicence(JwtToken accessToken)
        {
            return new SpecificLicence(accessToken, AnyHash, AnyHash);
        }

        public static SpecificLicence MachineAndContainerSpecificLicence(JwtToken accessToken)
        {
            return new SpecificLicence(accessToken, SpecificHash, AnyHash);
        }

        public static SpecificLicence MachineUserAndContainerSpecificLicence(JwtToken accessToken)
        {
            return new SpecificLicence(accessToken, SpecificHash, SpecificHash);
        }

        public static SpecificLicence UserAndPackageSpecificLicence(JwtToken accessToken)
        {
            return new SpecificLicence(accessToken, AnyHash, SpecificHash);
        }

        private SpecificLicence(JwtToken accessToken, HashMatchStrategy machineHashMatchStrategy, HashMatchStrategy userHashMatchStrategy)
        {
            // A missing scope claim gives an empty array, so every Can* check returns false.
            // Splitting on single spaces means doubled spaces produce empty entries, which match
            // no scope.
            _scopes = accessToken.Payload().Scope?.Split(' ') ?? new string[0];
            _containerId = accessToken.Payload().ConId;
            _containerHash = accessToken.Payload().Chash;
            _machineHash = accessToken.Payload().Mhash;
            _userHash = accessToken.Payload().Uhash;
            _expiry = accessToken.Payload().Exp;
            _machineHashMatch = machineHashMatchStrategy;
            _userHashMatchStrategy = userHashMatchStrategy;
            _accessToken = accessToken;
        }

        public bool CanDeploy()
        {
            // Either mode is enough, and the result does not say which one was granted.
            return CanDeployOnline() || CanDeployOffline();
        }

        public bool CanRun()
        {
            return CanRunOnline() || CanRunOffline();
        }

        private bool CanDeployOnline()
        {
            return _scopes.Contains(OnlineDeployScope);
        }

        private bool CanDeployOffline()
        {
            return _scopes.Contains(OfflineDeployScope);
        }

        private bool CanRunOnline()
        {
            return _scopes.Contains(OnlineRunScope);
        }

        private bool CanRunOffline()
        {
            return _scopes.Contains(OfflineRunScope);
        }

        public bool IsForMachine(string machineSid)
        {
            return _machineHashMatch(machineSid, _machineHash);
        }

        public bool IsForUser(string userHash)
        {
            return _userHashMatchStrategy(userHash, _userHash);
        }

        public bool IsForContainer(string containerId)
        {
            // A token without a container id matches no container.
            return _containerId?.Equals(containerId, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public bool IsForContainerVersion(string containerHash)
        {
            // Unlike the container id, the version hash must match exactly, case included, and a
            // token without one never matches.
            return _containerHash?.Equals(containerHash) ?? false;
        }

        public bool IsExpired()
        {
            long o;
            // An expiry that is missing or not a whole number counts as expired. Otherwise the
            // licence expires only once Exp is strictly below the current epoch value: with Exp
            // "100", a current value of 100 is still valid and 101 is expired.
            return !long.TryParse(_expiry, out o) || o < EpochTime.ToEpoch(DateTime.UtcNow);
        }

        public void Store(RunTokenStore tokenStore, PackageId packageId)
        {
            // The whole token is saved, not the fields read from it.
            tokenStore.Save(_accessToken, packageId);
        }

        public void RecordUsage(ILicenseUsageStore licensingUsageStore, DeploymentScope scope)
        {
            licensingUsageStore.Record(scope, _accessToken);
        }
    }
}
