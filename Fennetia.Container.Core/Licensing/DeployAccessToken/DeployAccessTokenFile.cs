/*
 * Represents a deploy access token kept in a file, adding token reading and writing to the usual
 * package file operations. Token reads the whole file and parses it as a JWT, and Save writes the
 * text through LongPathFile. The remaining members forward to an internal PackageFile built from
 * the same path.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Fennetia.Container.Core.Exceptions;
using log4net;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Licensing.DeployAccessToken
{
    public class DeployAccessTokenFile : IPackageFile
    {
        private readonly string _path;
        /// <summary>
        /// Built once in the constructor from the path's directory and the path itself. Every
        /// forwarding member uses it except CopyTo, which builds a fresh PackageFile from the same
        /// values.
        /// </summary>
        private readonly PackageFile _packageFileImplementation;
        private static readonly ILog Log = LogManager.GetLogger("DeployAccessTokenFile");

        //deploy-access-fda2bd12-8802-410d-a180-f6b4deae3240.token
        public static readonly Regex NameConvention = new Regex("^deploy-access.*\\.token$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public DeployAccessTokenFile(string path)
        {
            _packageFileImplementation = new PackageFile(path.GetDirectoryForLongPathFile(), path);
            _path = path;
        }

        public static DeployAccessTokenFile Load(string path)
        {
            return new DeployAccessTokenFile(path);
        }

        public JwtToken Token()
        {
            try
            {
                // Only ArgumentException is logged and turned into
                // InvalidConfigurationFileException. Other failures, such as a missing file, reach
                // the caller unchanged.
                return JwtToken.Create(File.ReadAllText(_path));
            }
            catch (ArgumentException ex)
            {
                Log.Error("Unable to load access token. " + ex.Message);
                throw new InvalidConfigurationFileException(ConfigurationType.AccessToken, _path, "The access token is invalid");
            } 
        }

        public void Save(string accessTokenContent)
        {
            // Writes through LongPathFile, whereas Token reads with the standard File API.
            LongPathFile.WriteAllText(_path, accessTokenContent);
        }

        /// <summary>
        /// The moved or re-foldered file comes back as a plain IPackageFile, so the result no
        /// longer exposes Token or Save.
        /// </summary>
        public IPackageFile ChangeFolder(string outputDirectory)
        {
            return _packageFileImplementation.ChangeFolder(outputDirectory);
        }

        public void CopyTo(string destinationFolder)
        {
            new PackageFile( _path.GetDirectoryForLongPathFile(), _path).CopyTo(destinationFolder);
        }

        public void Delete()
        {
            _packageFileImplementation.Delete();
        }

        public void DeleteOnReboot()
        {
            _packageFileImplementation.DeleteOnReboot();
        }

        public IPackageFile MoveTo(string destinationFolder)
        {
            return _packageFileImplementation.MoveTo(destinationFolder);
        }

        public string FileName()
        {
            return _packageFileImplementation.FileName();
        }

        public string FilePath()
        {
            return _packageFileImplementation.FilePath();
        }

        public string Checksum => _packageFileImplementation.Checksum;
    }
}
