/*
 * Minimal partner record holding an id and a name, with members marked as used implicitly.
 */
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.Partner
{
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public class PartnerDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
