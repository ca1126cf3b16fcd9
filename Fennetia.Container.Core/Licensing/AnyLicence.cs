/*
 * Wraps a JWT access token as a licence that is not tied to a machine, user, container or
 * container version. It allows deploying or running only when the token's space-separated scope
 * claim contains the matching any-container scope. Expiry comes from the token's exp claim. The
 * token itself is what gets saved to a run token store or handed to a usage store.
 */
using System;
using System.Linq;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core.Licensing
{
    public class AnyLicence : ILicence
    {
        private readonly JwtToken _accessToken;
        private readonly string[] _scopes;
        private readonly string _expiry;

        private const string DeployAnyContainerScope = "deploy:any-container";
        private const string RunAnyContainerScope = "run:any-container";

        private AnyLicence(JwtToken accessToken)
        {
            _accessToken = accessToken;
            // A missing scope claim gives an empty array, so CanDeploy and CanRun both return
            // false instead of throwing. For example, "deploy:any-container run:any-container"
            // splits into two entries and allows both.
            _scopes = accessToken.Payload().Scope?.Split(' ') ?? new string [0];
            _expiry = accessToken.Payload().Exp;
        }

        public static AnyLicence AnyContainerToken(JwtToken accessToken)
        {
            return new AnyLicence(accessToken);
        }

        public bool CanDeploy()
        {
            return _scopes.Contains(DeployAnyContainerScope);
        }

        public bool CanRun()
        {
            return _scopes.Contains(RunAnyContainerScope);
        }

        public bool IsForMachine(string machineSid)
        {
            return true;
        }

        public bool IsForUser(string userHash)
        {
            return true;
        }

        public bool IsForContainer(string containerId)
        {
            return true;
        }

        public bool IsForContainerVersion(string containerHash)
        {
            return true;
        }

        public bool IsExpired()
        {
            long result;
            // An exp claim that is missing or not a whole number counts as expired. Otherwise the
            // licence is expired only once the current UTC epoch value exceeds it: exp 1000 is not
            // expired at 1000 and is expired at 1001.
            return !long.TryParse(_expiry, out result) || result < EpochTime.ToEpoch(DateTime.UtcNow);
        }

        public void Store(RunTokenStore tokenStore, PackageId packageId)
        {
            tokenStore.Save(_accessToken, packageId);
        }
        
        public void RecordUsage(ILicenseUsageStore licensingUsageStore, DeploymentScope scope)
        {
            licensingUsageStore.Record(scope, _accessToken);
        }
    }
}
