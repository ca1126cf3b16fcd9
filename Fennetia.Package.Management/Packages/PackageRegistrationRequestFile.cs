/*
 * Saves a package registration request as compact JSON to one fixed path, writing through
 * LongPathFile from Microsoft.Experimental.IO rather than System.IO.File.
 */
namespace Fennetia.Package.Management.Packages
{
    using Container.Core.Licensing.PackageRegistrationRequest;
    using Microsoft.Experimental.IO;
    using Newtonsoft.Json;

    public class PackageRegistrationRequestFile
    {
        private readonly string _filePath;

        public PackageRegistrationRequestFile(string filePath)
        {
            _filePath = filePath;
        }

        public void Save(PackageRegistrationRequestDto registrationRequestDto)
        {
            LongPathFile.WriteAllText(_filePath, JsonConvert.SerializeObject(registrationRequestDto));
        }
    }
}
