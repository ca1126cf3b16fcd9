/*
 * Reports a "RunStarted" usage event for the deployment scope to the online usage events endpoint,
 * authenticated with the licence token's raw string.
 */
using System.Net;
using log4net;

namespace Fennetia.Container.Core.Licensing.UsageReporting
{
    public class CloudUsageStore : ILicenseUsageStore
    {
        private readonly UsageEventsApi _usageEventApi;
        private static readonly ILog Log = LogManager.GetLogger("CloudUsageStore");

        public CloudUsageStore(string baseUrl)
        {
            _usageEventApi = new UsageEventsApi(baseUrl);
        }

        public void Record(DeploymentScope scope, JwtToken token)
        {
            var usageEvent = OnlineUsageEvent.Create("RunStarted", scope.ToString());
            var response = _usageEventApi.Send(token.RawString(), usageEvent);
            // Only 201 Created counts as success. Any other status is logged as a warning and not
            // thrown, so a rejected report does not stop the caller.
            if (response.StatusCode != HttpStatusCode.Created)
            {
                Log.Warn($"Status code: {response.StatusCode}. Content: {response.Content.ReadAsStringAsync().Result}. Could not report usage");
            }
        }
    }
}
