/*
 * Wraps the media type sent with licensing API requests. The constructor is private, so an
 * instance comes only from one of the two factories: plain JSON or the versioned licensing type.
 */
namespace Fennetia.Container.Core.Licensing.API
{
    public class ApiVersion
    {
        private readonly string _mediaType;

        private ApiVersion(string mediaType)
        {
            _mediaType = mediaType;
        }

        public static ApiVersion Default()
        {
            return new ApiVersion("application/json");
        }

        public static ApiVersion LicensingV1()
        {
            return new ApiVersion("application/taltalio.licensing.v1+json");
        }

        public string MediaType()
        {
            return _mediaType;
        }
    }
}
