/*
 * Response carrying a refresh token together with the customer name and the container id and hash.
 * UsedImplicitly keeps the setters from being reported unused.
 */
using JetBrains.Annotations;

namespace Fennetia.Container.Core.Licensing.DeployRefreshToken
{
    [UsedImplicitly(ImplicitUseTargetFlags.Members)]
    public class DeployRefreshTokenResponseDto
    {
        public string RefreshToken { get; set; }
        public string CustomerName { get; set; }
        public string ContainerId { get; set; }
        public string ContainerHash { get; set; }
    }
}
