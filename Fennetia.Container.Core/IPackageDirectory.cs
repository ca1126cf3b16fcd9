/*
 * Declares the package source that components query while configuring and deploying. It covers the
 * package identity and hash function, licensing flags and token files, the cloud usage store and
 * an expander. Files can be looked up by tag, by subfolder or by pattern, and the interface also
 * lists the folders and files reported as unmatched.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.Run;
using Fennetia.Container.Core.Licensing.UsageReporting;

namespace Fennetia.Container.Core
{
    /// <summary>
    /// The package being deployed, as the components see it: its files by tag, its licence tokens
    /// and its settings.
    /// </summary>
    public interface IPackageDirectory
    {
        PackageId PackageId { get; }
        PackageHashFunc HashFunc { get; }
        bool IsLicensingEnabled { get; }
        bool HasDeployAccessTokenFile { get; }
        bool HasDeployRefreshTokenFile { get; }
        ILicenseUsageStore CloudLicensingUsageStore { get; }
        IVariableExpander VariableExpander { get; }
        IEnumerable<PackageFolder> UnmatchedDirs { get; }
        IEnumerable<IPackageFile> UnmatchedFiles { get; }

        /// <summary>
        /// The two overloads take the pattern as text or as a compiled Regex; both search every
        /// subdirectory unless the caller passes another SearchOption.
        /// </summary>
        IEnumerable<IPackageFile> RegisterFiles(string pattern, IEnumerable<PackageTag> tags, SearchOption searchOption = SearchOption.AllDirectories);
        IEnumerable<IPackageFile> RegisterFiles(Regex pattern, IEnumerable<PackageTag> tags, SearchOption searchOption = SearchOption.AllDirectories);
        IEnumerable<IPackageFile> Files(PackageTag tag);
        IEnumerable<IPackageFile> SubFilesOf(string folderName);
        IEnumerable<PackageFolder> SubDirectoriesOf(string folderName);
        void ValidateTokenFiles();
        JwtToken DeployAccessToken();
        RefreshRunLicenceRetrievalService RefreshRunLicenceRetrievalService();
        ILicenceRetrievalService RefreshDeployLicenceRetrievalService();
    }
}
