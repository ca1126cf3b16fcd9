/*
 * Response describing a registered package. It holds ContainerId alongside a separate
 * LowerCaseContainerId field, plus the customer id and the container hash.
 */
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.PackageRegistrationRequest
{
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public class RegisteredPackageResponseDto
    {
        public string Id { get; set; }
        public string ContainerId { get; set; }
        public string LowerCaseContainerId { get; set; }
        public string CustomerId { get; set; }
        public string ContainerHash { get; set; }
    }
}
