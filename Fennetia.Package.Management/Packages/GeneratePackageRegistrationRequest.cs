/*
 * Writes a package registration request, holding a package's hash and ID, to a JSON file in an
 * existing directory, then logs its content. The constructor checks the directory once. Run then
 * builds the file name from the package ID, saves the DTO through PackageRegistrationRequestFile
 * and logs an indented copy.
 */
using System;
using System.IO;
using Fennetia.Container.Core.Licensing.PackageRegistrationRequest;
using log4net;
using Newtonsoft.Json;

namespace Fennetia.Package.Management.Packages
{
    public class GeneratePackageRegistrationRequest
    {
        private static readonly ILog Log = LogManager.GetLogger(nameof(GeneratePackageRegistrationRequest));
        private readonly string _packageHash;
        private readonly string _packageId;
        private readonly string _registrationRequestPath;

        public GeneratePackageRegistrationRequest(string packageHash, string packageId, string registrationRequestPath)
        {
            // The check happens only here, so a missing location fails before Run is ever called.
            if (!Directory.Exists(registrationRequestPath))
            {
                throw new DirectoryNotFoundException("The following location does not exist: " + registrationRequestPath);
            }

            _packageHash = packageHash;
            _packageId = packageId;
            _registrationRequestPath = registrationRequestPath;
        }

        public void Run()
        {
            // For a package ID of abc, the file is abc-registration-request.json inside the chosen
            // directory.
            var registrationFile = Path.Combine(_registrationRequestPath, _packageId + "-registration-request.json");

            var packageRegistrationRequestFile = new PackageRegistrationRequestFile(registrationFile);

            var packageRegistrationRequestDto = new PackageRegistrationRequestDto
            {
                ContainerHash = _packageHash,                
                ContainerId = _packageId
            };

            packageRegistrationRequestFile.Save(packageRegistrationRequestDto);

            // The log shows indented JSON, while the saved file uses Newtonsoft's default compact
            // form.
            Log.Info("Package registration request: " + Environment.NewLine +
                     JsonConvert.SerializeObject(packageRegistrationRequestDto, Formatting.Indented) + " " +
                     Environment.NewLine +  
                     "has been saved to '" + registrationFile + "'");
        }
    }
}
