/*
 * Request body pairing a container's id and hash. JsonObject makes Newtonsoft.Json serialise it as
 * a JSON object.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Fennetia.Container.Core.Licensing.PackageRegistrationRequest
{
    [JsonObject]
    public class PackageRegistrationRequestDto
    {
        public string ContainerHash { get; set; }
        public string ContainerId { get; set; }
    }
}
