/*
 * Indexes a package folder on disk. It reads the metadata from chmetadata.json, sorts each
 * top-level file into a typed package file, and collects the folders and nested files outside the
 * ProgData folder as unmatched content. Components claim files and folders by pattern through
 * RegisterFiles and RegisterSubDirs, which move them from the unmatched lists into per-tag lists
 * that Files and Dirs return. Anything never claimed stays in UnmatchedFiles and UnmatchedDirs for
 * the file copy step. The licensing members re-read the top-level token files from disk on each
 * call and require exactly one token file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.DeploymentScript;
using Fennetia.Container.Core.EnvironmentVariables;
using Fennetia.Container.Core.Eulas;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.DeployAccessToken;
using Fennetia.Container.Core.Licensing.DeployRefreshToken;
using Fennetia.Container.Core.Licensing.PackageAuthorisation;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Metadata;
using Fennetia.Container.Core.ProgData;
using Fennetia.Container.Core.UsageReporting;
using Microsoft.Experimental.IO;
using Fennetia.Container.Core.AddRemoveProgram;
using Fennetia.Container.Core.AppRegistry;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.FileAssociations;
using Fennetia.Container.Core.Programs;
using Fennetia.Container.Core.Services;
using Fennetia.Container.Core.Shortcuts;
using log4net;

namespace Fennetia.Container.Core
{
    public class PackageDirectory : IPackageDirectory
    {
        /// <summary>
        /// Root folder of the package. Registered paths are matched against full paths that
        /// enumeration builds under this root.
        /// </summary>
        private readonly string _path;
        
        /// <summary>
        /// Components exposes this fixed set of instances in this order, and each PackageDirectory
        /// builds its own set.
        /// </summary>
        private readonly IList<IPackageComponent> _components = new List<IPackageComponent>
        {
            new PackageMetadataComponent(),
            new LicensingComponent(),
            new EulaComponent(),
            new ProgDataComponent(),
            new FileCopyComponent(),
            new AavComponent(),
            new DeploymentScriptComponent(),
            new EnvironmentVariablesComponent(),
            new AddRemoveProgramEntryComponent(),
            new AppRegistryComponent(),
            new ComComponent(),
            new ShortcutsComponent(),
            new ProgramsComponent(),
            new ServicesComponent(),
            new FileAssociationsComponent(),
        };

        /// <summary>
        /// Folder of the entry assembly. GetEntryAssembly returns null in some hosts, such as when
        /// it is called from unmanaged code, so the executing assembly's folder is used in that
        /// case.
        /// </summary>
        public static readonly String DefaultLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly() == null ? Assembly.GetExecutingAssembly().Location : Assembly.GetEntryAssembly()?.Location);

        /// <summary>
        /// Claimed files and folders, grouped by tag. Each tag gets its own list, so appending for
        /// one tag never changes another tag's list.
        /// </summary>
        private readonly Dictionary<PackageTag, List<IPackageFile>> _matchedFiles = new Dictionary<PackageTag, List<IPackageFile>>();
        private readonly Dictionary<PackageTag, List<PackageFolder>> _matchedDirs = new Dictionary<PackageTag, List<PackageFolder>>();
        /// <summary>
        /// Top-level files, plus files nested in non-ProgData folders, that no registration has
        /// claimed yet. Registrations remove entries from it and SubFoldersExcluding appends to it.
        /// </summary>
        private readonly IList<IPackageFile> _unmatchedConfigurationFiles;
        /// <summary>
        /// Not readonly because SubFoldersExcluding replaces it with a filtered copy.
        /// </summary>
        private IList<PackageFolder> _unmatchedConfigurationFolders;
        /// <summary>
        /// Cache for SubDirectoriesOf.
        /// </summary>
        private IList<PackageFolder> _progDataFolders;
        /// <summary>
        /// Cache for VariableExpander, filled on first access.
        /// </summary>
        private IVariableExpander _variableExpander;


        public PackageDirectory(string path)
        {
            _path = path;
            Metadata = PackageMetadataFile.Parse(Path.Combine(_path, "chmetadata.json")).PackageMetadata();
            // Only top-level files pass through PackageFile(string), so token, shortcut, script
            // and excluded files get their special types. Nested files added later are plain
            // PackageFile objects.
            _unmatchedConfigurationFiles = LongPathDirectory.EnumerateFiles(_path, "*.*", SearchOption.TopDirectoryOnly)
                .Select(PackageFile)
                .ToList();
            // The ProgData folder is left out here, so neither it nor its contents ever appear as
            // unmatched. They can only be reached through SubFilesOf and SubDirectoriesOf.
            _unmatchedConfigurationFolders = LongPathDirectory.EnumerateDirectories(_path, "*.*", SearchOption.TopDirectoryOnly)
                .Where(f => !Path.GetFileName(f).Equals(ProgDataComponent.ProgDataFolderName))
                .Select(p => new PackageFolder(_path, p))
                .ToList();
            // The receiver is evaluated first, so the Add delegate binds to the list that
            // SubFoldersExcluding has just reassigned. Example: with top-level app containing
            // app\bin, app is already listed and this adds app\bin, while every file under app
            // joins the unmatched files.
            SubFoldersExcluding(ProgDataComponent.ProgDataFolderName).ForEach(_unmatchedConfigurationFolders.Add);
        }

        /// <summary>
        /// First drops unmatched folders whose last path segment equals excludedFolderName. It then
        /// walks each remaining folder recursively: each subfolder is returned to the caller
        /// without being stored, and each file is appended to the unmatched files as a plain
        /// PackageFile. Every call appends those files again.
        /// </summary>
        public List<PackageFolder> SubFoldersExcluding(string excludedFolderName)
        {
            _unmatchedConfigurationFolders = _unmatchedConfigurationFolders.Where(f => !Path.GetFileName(f.FilePath()).Equals(excludedFolderName)).ToList();
            var subFolders = new List<PackageFolder>();
            foreach (var unmatchedConfigurationFolder in _unmatchedConfigurationFolders)
            {
                var subDirs = LongPathDirectory
                    .EnumerateDirectories(unmatchedConfigurationFolder.FilePath(), "*.*", SearchOption.AllDirectories)
                    .Select(p => new PackageFolder(_path, p)).ToList();
                subFolders.AddRange(subDirs);
                LongPathDirectory.EnumerateFiles(unmatchedConfigurationFolder.FilePath(), "*.*", SearchOption.AllDirectories)
                    .Select(p => new PackageFile(_path, p)).ToList().ForEach(_unmatchedConfigurationFiles.Add);
            }

            return subFolders;
        }
        
        /// <summary>
        /// Does nothing when licensing is off. Otherwise it requires exactly one top-level token
        /// file, either a refresh token or an access token but never both. Example: two refresh
        /// files and no access file pass the first two checks and fail the count check below. A
        /// refresh token also needs a LicensingUrl.
        /// </summary>
        public void ValidateTokenFiles()
        {
            if (!Metadata.LicensingEnabled)
            {
                return;
            }


            if (!HasDeployRefreshTokenFile && !HasDeployAccessTokenFile)
            {
                throw new InvalidLicenceException(
                    "Package has no license token files.");
            }

            if (HasDeployRefreshTokenFile && HasDeployAccessTokenFile)
            {
                throw new InvalidLicenceException("Package has more than one license token file.");
            }

            // By this point only one kind of token file is present, so these counts test for
            // duplicates of that kind.
            if (DeployRefreshTokenPackageFiles().Count() > 1)
            {
                throw new InvalidLicenceException(
                    "Package has more than one deploy refresh token file.");
            }

            if (DeployAccessTokenPackageFiles()
                    .Count() > 1)
            {
                throw new InvalidLicenceException(
                    "Package has more than one deploy access token file.");
            }

            if (HasDeployRefreshTokenFile && String.IsNullOrEmpty(Metadata.LicensingUrl))
            {
                throw new InvalidConfigurationFileException(ConfigurationType.Metadata, Path.Combine(_path, "chmetadata.json"), "LicensingUrl must be configured in order to use online authorisation.");
            }
        }

        /// <summary>
        /// Classifies one top-level path, and the first rule that matches wins. Token files are
        /// recognised by a file-name convention. The fixed configuration files are recognised only
        /// by exact, case-insensitive full path under the package root. packaging-report.json and
        /// any .pfx file become ExcludedFile, and anything else is plain content.
        /// </summary>
        private IPackageFile PackageFile(string path)
        {
            if (path == null)
            {
                throw new InvalidPackageException("File must have a file path");
            }
            
            if (Licensing.DeployAccessToken.DeployAccessTokenFile.NameConvention.IsMatch(Path.GetFileName(path)))
            {
                return Licensing.DeployAccessToken.DeployAccessTokenFile.Load(path);
            }

            if (Licensing.DeployRefreshToken.DeployRefreshTokenFile.NameConvention.IsMatch(Path.GetFileName(path)))
            {
                return Licensing.DeployRefreshToken.DeployRefreshTokenFile.Load(path);
            }

            if (UsageTokenFile.NameConvention.IsMatch(Path.GetFileName(path)))
            {
                return new UsageTokenPackageFile(new PackageFile(_path, path));
            }

            if (path.Equals(Path.Combine(_path, ShortcutsFile.Name), StringComparison.OrdinalIgnoreCase))
            {
                return new ShortcutsFile(path);
            }

            if (path.Equals(Path.Combine(_path, "FileAssociations.xml"), StringComparison.OrdinalIgnoreCase))
            {
                return new FileAssociationsFile(path);
            }

            if (path.Equals(Path.Combine(_path, "DeploymentScript.xml"), StringComparison.OrdinalIgnoreCase))
            {
                return new DeploymentScriptFile(path);
            }

            if (path.Equals(Path.Combine(_path, ComDeploymentFile.Name), StringComparison.OrdinalIgnoreCase))
            {
                return new ComDeploymentFile(path);
            }

            if (path.Equals(Path.Combine(_path, ComRegistryKeysFile.Name), StringComparison.OrdinalIgnoreCase))
            {
                return new ComRegistryKeysFile(path);
            }

            if (path.Equals(Path.Combine(_path, ServicesFile.Name), StringComparison.OrdinalIgnoreCase))
            {
                return new ServicesFile(path);
            }

            if (path.Equals(Path.Combine(_path, "packaging-report.json"), StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(path).EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
            {
                return new ExcludedFile(path);
            }

            return new PackageFile(_path, path);
        }

        /// <summary>
        /// Claims files that match a wildcard, searching all subfolders by default.
        /// </summary>
        public IEnumerable<IPackageFile> RegisterFiles(string pattern, IEnumerable<PackageTag> tags, SearchOption searchOption = SearchOption.AllDirectories)
        {
            var matched = LongPathDirectory.EnumerateFiles(_path, pattern, searchOption);

            return RegisterPackageFiles(matched, tags);
        }

        /// <summary>
        /// The regex is tested against the file name only, not the folder path.
        /// </summary>
        public IEnumerable<IPackageFile> RegisterFiles(System.Text.RegularExpressions.Regex pattern, IEnumerable<PackageTag> tags, SearchOption searchOption = SearchOption.AllDirectories)
        {
            var matched = LongPathDirectory.EnumerateFiles(_path, "*.*", searchOption)
                .Where(f => pattern.IsMatch(Path.GetFileName(f)));

            return RegisterPackageFiles(matched, tags);
        }

        /// <summary>
        /// Claims every folder that matches the wildcard together with all its descendants, but
        /// only folders still in the unmatched list; files inside them are not claimed. Example: if
        /// app\bin and app\bin\x64 exist and the pattern is bin, both folders are claimed under
        /// each tag and leave UnmatchedDirs.
        /// </summary>
        public IEnumerable<PackageFolder> RegisterSubDirs(string pattern, IEnumerable<PackageTag> tags, SearchOption searchOption = SearchOption.AllDirectories)
        {
            // Distinct removes the duplicates that arise when one matching folder sits inside
            // another, such as app\bin\bin.
            var matched = LongPathDirectory.EnumerateDirectories(_path, pattern, searchOption)
                .SelectMany(p => new List<String> {p}.Concat(LongPathDirectory.EnumerateDirectories(p, SearchOption.AllDirectories)))
                .Distinct();

            var packageFolders = _unmatchedConfigurationFolders.Where(pf => matched.Contains(pf.FilePath()))
                .ToList();
            
            foreach (var tag in tags)
            {
                if (!_matchedDirs.ContainsKey(tag))
                {
                    _matchedDirs[tag] = packageFolders.ToList();
                } else
                {
                    _matchedDirs[tag].AddRange(packageFolders);
                }
            }

            // Removing claimed folders keeps them out of the unmatched content that gets copied,
            // and stops a later call from claiming them again.
            foreach (var packageFolder in packageFolders)
            {
                _unmatchedConfigurationFolders.Remove(packageFolder);
            }

            return packageFolders;
        }

        /// <summary>
        /// Returns an empty sequence for a tag with no registrations. Otherwise it returns the
        /// stored list itself, which later registrations extend.
        /// </summary>
        public IEnumerable<PackageFolder> Dirs(PackageTag tag)
        {
            if (!_matchedDirs.TryGetValue(tag, out var packageDirs))
            {
                return Enumerable.Empty<PackageFolder>();
            }

            return packageDirs;
        }

        /// <summary>
        /// Matches each path to the single unmatched file with the same full path and moves it into
        /// every tag's list. Single throws when a path has no unmatched entry, so a file already
        /// claimed, or one in the ProgData folder, cannot be registered.
        /// </summary>
        public IEnumerable<IPackageFile> RegisterPackageFiles(IEnumerable<String> matched, IEnumerable<PackageTag> tags)
        {
            try
            {
                // matched is lazy, so the directory enumeration runs in this ToList inside the
                // try. A missing folder is therefore caught before any list changes.
                var packageFiles = matched
                    .Select(path => _unmatchedConfigurationFiles.Single(uf => path.Equals(uf.FilePath()))).ToList();

                foreach (var tag in tags)
                {
                    if (!_matchedFiles.ContainsKey(tag))
                    {
                        _matchedFiles[tag] = packageFiles.ToList();
                    } 
                    else
                    {
                        _matchedFiles[tag].AddRange(packageFiles);
                    }
                }

                foreach (var packageFile in packageFiles)
                {
                    _unmatchedConfigurationFiles.Remove(packageFile);
                }

                return packageFiles;
            } 
            catch (DirectoryNotFoundException)
            {
                return Enumerable.Empty<IPackageFile>();
            }
        }

        /// <summary>
        /// Re-enumerates and re-classifies the top-level files on every access, so the token checks
        /// see the folder as it is now rather than the constructor's snapshot.
        /// </summary>
        private IEnumerable<IPackageFile> ConfigurationFiles =>
            LongPathDirectory.EnumerateFiles(_path, "*.*", SearchOption.TopDirectoryOnly)
                .Select(PackageFile);

        /// <summary>
        /// Returns a delegate, and the hash is computed each time the delegate is invoked.
        /// </summary>
        public PackageHashFunc HashFunc => () => new PackageHash(_path, "v0").Hash();

        /// <summary>
        /// Id and PackageId build the same value from the metadata, as a new instance on each
        /// access.
        /// </summary>
        public PackageId Id => new PackageId(Metadata.PackageId);

        public String UsageReportingRootUrl => Metadata.UsageReportingRootUrl;

        public String AuthUrl => Metadata.AuthUrl;

        public String LicensingUrl => Metadata.LicensingUrl;

        public PackageId PackageId => new PackageId(Metadata.PackageId);

        public Boolean HasDeployRefreshTokenFile => DeployRefreshTokenPackageFiles().Any();
        public Boolean HasDeployAccessTokenFile => DeployAccessTokenPackageFiles().Any();

        public bool IsLicensingEnabled => Metadata.LicensingEnabled;

        /// <summary>
        /// Built once and cached: the deploy context variables for this path and package id, merged
        /// with the environment variables.
        /// </summary>
        public IVariableExpander VariableExpander => 
            _variableExpander ?? (_variableExpander = DeployContextVariables.Default(_path).WithPackageId(Metadata.PackageId).Build().Merge(EnvironmentContextVariables.Create()));

        /// <summary>
        /// Checks LicensingUrl on each access and creates a new store every time.
        /// </summary>
        public ILicenseUsageStore CloudLicensingUsageStore
        {
            get
            {
                if (string.IsNullOrEmpty(Metadata.LicensingUrl))
                {
                    throw new InvalidConfigurationFileException(ConfigurationType.Metadata, Path.Combine(_path, "chmetadata.json"), "LicensingUrl must be configured in order to use online usage reporting.");
                }

                return new CloudUsageStore(Metadata.LicensingUrl);
            }
        }

        public IEnumerable<IPackageComponent> Components => _components;

        public PackageMetadata Metadata { get; }


        /// <summary>
        /// Throws if more than one refresh token file exists. First throws when there is none, so
        /// callers rely on ValidateTokenFiles having confirmed one is present while licensing is
        /// enabled.
        /// </summary>
        private DeployRefreshTokenFile DeployRefreshTokenFile()
        {
            var tokenFiles = DeployRefreshTokenPackageFiles() as DeployRefreshTokenFile[] ?? DeployRefreshTokenPackageFiles().ToArray();
            if (tokenFiles.Length > 1)
            {
                throw new InvalidLicenceException("Container has more than one deploy token file.");
            }

            return tokenFiles.First();
        }

        public JwtToken DeployAccessToken()
        {
            return DeployAccessTokenFile().Token();
        }

        /// <summary>
        /// Follows the same rules as DeployRefreshTokenFile, applied to the access token file.
        /// </summary>
        private DeployAccessTokenFile DeployAccessTokenFile()
        {
            var tokenFiles = DeployAccessTokenPackageFiles() as DeployAccessTokenFile[] ?? DeployAccessTokenPackageFiles().ToArray();
            if (tokenFiles.Length > 1)
            {
                throw new InvalidLicenceException("Container has more than one deploy token file.");
            }

            return tokenFiles.First();
        }
        private IEnumerable<DeployAccessTokenFile> DeployAccessTokenPackageFiles()
        {
            return ConfigurationFiles.OfType<DeployAccessTokenFile>();
        }

        private IEnumerable<DeployRefreshTokenFile> DeployRefreshTokenPackageFiles()
        {
            return ConfigurationFiles.OfType<DeployRefreshTokenFile>();
        }
        

        /// <summary>
        /// Both retrieval services read the refresh token from disk and use LicensingUrl, which
        /// ValidateTokenFiles requires whenever a refresh token file exists.
        /// </summary>
        public RefreshRunLicenceRetrievalService RefreshRunLicenceRetrievalService()
        {
            return Licensing.Run.RefreshRunLicenceRetrievalService.Run(DeployRefreshTokenFile().RefreshToken(), new PackageAuthorisationApi(Metadata.LicensingUrl));
        }

        public ILicenceRetrievalService RefreshDeployLicenceRetrievalService()
        {
            return Licensing.Deploy.RefreshDeployLicenceRetrievalService.Deploy(DeployRefreshTokenFile().RefreshToken(), new PackageAuthorisationApi(Metadata.LicensingUrl));
        }

        /// <summary>
        /// Returns an empty sequence for an unregistered tag; otherwise it returns the live list.
        /// </summary>
        public IEnumerable<IPackageFile> Files(PackageTag tag)
        {
            if (!_matchedFiles.ContainsKey(tag))
            {
                return Enumerable.Empty<IPackageFile>();
            }

            return _matchedFiles[tag];
        }

        /// <summary>
        /// Holds what no registration claimed. FileCopyComponent adds these folders to the
        /// deployment target and copies these files into it.
        /// </summary>
        public IEnumerable<PackageFolder> UnmatchedDirs => _unmatchedConfigurationFolders;

        public IEnumerable<IPackageFile> UnmatchedFiles => _unmatchedConfigurationFiles;

        /// <summary>
        /// Lists every file below folderName as plain PackageFile objects, built fresh on each
        /// call. A missing folder gives an empty list.
        /// </summary>
        public IEnumerable<IPackageFile> SubFilesOf(String folderName)
        {
            var folderPath = Path.Combine(_path, folderName);
            if (!LongPathDirectory.Exists(folderPath))
            {
                return new List<IPackageFile>();
            }
            return LongPathDirectory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories)
                .Select(p => new PackageFile(_path, p)).ToList();
        }

        /// <summary>
        /// Returns an empty list when the folder is missing. Otherwise the first listing is cached
        /// in _progDataFolders and returned by every later call whose folder exists.
        /// </summary>
        public IEnumerable<PackageFolder> SubDirectoriesOf(String folderName)
        {
            var folderPath = Path.Combine(_path, folderName);
            if (!LongPathDirectory.Exists(folderPath))
            {
                return new List<PackageFolder>();
            }
            return _progDataFolders ?? (_progDataFolders = LongPathDirectory.EnumerateDirectories(folderPath, "*.*", SearchOption.AllDirectories)
                       .Select(p => new PackageFolder(_path, p)).ToList());
        }
    }
}
