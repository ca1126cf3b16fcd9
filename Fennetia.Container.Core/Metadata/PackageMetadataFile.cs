/*
 * Defines the JSON shape of package metadata and a lazily loading wrapper around the file that
 * holds it. Json.NET fills PackageMetadata; PackageId must be present, and the URL and client-id
 * properties keep their defaults when the JSON omits them. PackageMetadataFile reads and
 * deserialises the file on first access and caches the result. Validate always reloads the file
 * and turns a missing or unparsable file into a failure result with a metadata error code instead
 * of throwing.
 */
namespace Fennetia.Container.Core.Metadata
{
    using System;
    using Exceptions;
    using IO = System.IO;
    using JsonConvert = Newtonsoft.Json.JsonConvert;
    using JsonReaderException = Newtonsoft.Json.JsonReaderException;
    using JsonSerializationException = Newtonsoft.Json.JsonSerializationException;

    [Newtonsoft.Json.JsonObject]
    public class PackageMetadata
    {
        /// <summary>
        /// Required.Always makes Json.NET throw JsonSerializationException when PackageId is absent
        /// or null, which DeserialiseMetadataObject reports as an invalid file.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public string PackageId { get; set; }
        /// <summary>
        /// Booleans that are missing from the JSON stay false.
        /// </summary>
        public bool IsTelemetryEnabled { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string UsageReportingUrl { get; set; }
        public bool LicensingEnabled { get; set; }

        /// <summary>
        /// These initialisers run before Json.NET sets properties, so a default remains only when
        /// the key is absent; an explicit null in the JSON overwrites it.
        /// </summary>
        public string LicensingUrl { get; set; } = "https://licensing.vendor.example/api";
        
        public string AuthUrl { get; set; } = "https://auth.vendor.example/oauth/token";

        public string BillingClientId  { get; set; } = "YOUR_BILLING_CLIENT_ID";

        public string ContainersApiAudience { get; set; } = "https://prod.vendor.example/containers";
        
        public string UsageReportingRootUrl { get; set; } = "https://usagereporting.vendor.example/api";
    }
    
    public class PackageMetadataFile
    {
        public const string Name = "chmetadata.json";
        private readonly string _filePath;
        private PackageMetadata _metadataObject;
        
        public PackageMetadataFile(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Parse checks that the file exists up front; the constructor accepts any path and defers
        /// that check until the first read.
        /// </summary>
        public static PackageMetadataFile Parse(string path)
        {
            if (!IO.File.Exists(path))
            {
                throw new ConfigurationFileNotFoundException(ConfigurationType.Metadata, path, $"Package metadata file {path} is not found in package directory.");
            }
            return new PackageMetadataFile(path);
        }

        /// <summary>
        /// Caches only on success; if deserialising throws, nothing is stored and the next call
        /// reads the file again.
        /// </summary>
        public PackageMetadata PackageMetadata()
        {
            _metadataObject = _metadataObject ?? DeserialiseMetadataObject();
            return _metadataObject;
        }
        
        private PackageMetadata DeserialiseMetadataObject()
        {
            // Path.Combine with a single argument returns it unchanged, so this is a plain
            // existence check on _filePath.
            if (!IO.File.Exists(IO.Path.Combine(_filePath)))
            {
                throw new ConfigurationFileNotFoundException(ConfigurationType.Metadata, _filePath, $"Package metadata file {_filePath} is not found in package directory.");
            }
            
            PackageMetadata packageMetadata;
            string jsonString = IO.File.ReadAllText(_filePath);
            try
            {
                packageMetadata = JsonConvert.DeserializeObject<PackageMetadata>(jsonString);
            }
            catch (JsonReaderException ex)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.Metadata, _filePath, $"Can not parse package metadata from file.", ex);
            }
            catch (JsonSerializationException ex)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.Metadata, _filePath, $"Can not parse package metadata from file.", ex);
            }
            
            // DeserializeObject returns null for empty text or the literal null, which would
            // otherwise be returned as a missing object.
            if (packageMetadata == null)
            {
                throw new InvalidConfigurationFileException(ConfigurationType.Metadata, _filePath, $"Can not parse package metadata from file.");
            }

            return packageMetadata;
        }

        /// <summary>
        /// Unlike PackageMetadata(), this always re-reads and replaces the cache on success, so
        /// later callers see the freshly validated contents. Exceptions other than the two caught
        /// ones, such as read errors from ReadAllText, propagate.
        /// </summary>
        public ValidationResult Validate()
        {
            try {
                _metadataObject = DeserialiseMetadataObject();
            }
            catch (ConfigurationFileNotFoundException ex)
            {
                return ValidationResult.Failure(ex.Message, Errors.MissingConfigurationFilesErrorCodes[ConfigurationType.Metadata]);
            }
            catch (InvalidConfigurationFileException ex)
            {
                return ValidationResult.Failure(ex.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.Metadata]);
            }

            return ValidationResult.Success;
        }
    }
}
