/*
 * Holds customer fields exchanged as JSON. Expiry, OfflinePermitted and IsEnabled are nullable, so
 * they stay null when no value is given, and UsedImplicitly keeps the setters from being reported
 * unused.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.Customer
{
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public class CustomerDto
    {
        public string Id { get; set; }
        public string PartnerId { get; set; }
        public string Name { get; set; }
        public long CreationDate { get; set; }
        public string Auth0Username { get; set; }
        public string Password { get; set; }
        public long? Expiry { get; set; }
        public bool? OfflinePermitted { get; set; }
        public bool? IsEnabled { get; set; }
    }
}
