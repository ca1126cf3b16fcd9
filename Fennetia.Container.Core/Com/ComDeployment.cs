/*
 * Deploys and removes a package's COM registrations. Class registrations and app registrations are
 * first folded so that mergeable entries become one, then each COM server receives the merged
 * class registrations that reference its command line and the app registrations it references, and
 * registers itself. Uninstall deletes the merged registrations under their package-virtualised
 * ids, and Remove just forwards to it. Validate reports out-of-process class registrations whose
 * executable is not a package file, servers with conflicting CLSIDs, and AppIds with no app
 * registration. The merged lists are recomputed on every access, not cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Exceptions;

namespace Fennetia.Container.Core.Com
{
    internal class ComDeployment : IDeployable, IRemovable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ComDeployment");
        /// <summary>
        /// Empty and Disabled are built from identical empty inputs, so they hold the same contents
        /// but are distinct instances.
        /// </summary>
        public static readonly ComDeployment Empty = new ComDeployment(Enumerable.Empty<ComServer>(), Enumerable.Empty<ClassRegistration>(), Enumerable.Empty<AppRegistration>());
        public static readonly ComDeployment Disabled = new ComDeployment(Enumerable.Empty<ComServer>(), Enumerable.Empty<ClassRegistration>(), Enumerable.Empty<AppRegistration>());
        /// <summary>
        /// The registration sequences are kept as passed in and enumerated again each time a merged
        /// property runs, while _servers is materialised once by ToList.
        /// </summary>
        private readonly IEnumerable<ClassRegistration> _classRegistrations;
        private readonly IEnumerable<AppRegistration> _appRegistrations;
        private readonly List<ComServer> _servers;

        public ComDeployment(IEnumerable<ComServer> servers, IEnumerable<ClassRegistration> classRegistrations, IEnumerable<AppRegistration> appRegistrations)
        {
            _servers = servers.ToList();
            _classRegistrations = classRegistrations;
            _appRegistrations = appRegistrations;
        }

        public void Deploy(DeploymentScope deployScope, IVariableExpander variableExpander, string id, string packageDirectory)
        {
            // For each server, the merged class registrations that reference it
            // (ClassRegistration.References checks whether the server has the expanded command
            // line) are added, and the returned servers are kept for registration and logging.
            var reifiedServers = _servers.Select(s => s.Add(
                MergedClassRegistrations
                    .Where(c => c.References(s, variableExpander)))
                ).ToList();

            foreach (var s in reifiedServers)
            {
                // The app registrations a server references are added just before it registers, so
                // the app list is matched against the server that already holds its class
                // registrations.
                s.Add(MergedAppRegistrations.Where(ar => s.References(ar))).Register(deployScope, id, variableExpander, packageDirectory);
            }

            // The DCOM note is logged only for a non-user scope and only when at least one server
            // exists.
            if (reifiedServers.Any() && !deployScope.IsUser)
            {
                Log.Info($"The following are possible DCOM Servers:{Environment.NewLine}" +
                         string.Join(Environment.NewLine, reifiedServers) + Environment.NewLine +
                         $"DCOM Servers may need to be added to the Windows firewall exceptions");
            }
        }

        public void Uninstall(DeploymentScope scope, IVariableExpander expander, string packageId)
        {
            // Each merged registration gets its package-virtualised CLSID first, and
            // ClassRegistration.Uninstall then deletes it from both the native and the Wow6432Node
            // paths.
            foreach (var r in MergedClassRegistrations.Select(c => c.VirtualizeClsid(packageId)))
            {
                r.Uninstall(scope, expander);
            }

            foreach (var a in MergedAppRegistrations.Select(a => a.Virtualize(packageId)))
            {
                a.Uninstall(scope, expander);
            }
        }

        /// <summary>
        /// Left fold that leaves at most one entry per CLSID and Wow flag: a match is merged into
        /// the existing entry, otherwise next is appended. Example: A (CLSID X, native), B (CLSID
        /// Y), C (CLSID X, native) gives [A], then [A, B], then [A merged with C, B].
        /// </summary>
        private IEnumerable<ClassRegistration> MergedClassRegistrations => _classRegistrations.Aggregate(new List<ClassRegistration>(), (merged, next) =>
        {
            if (merged.Any(cr => cr.CanMerge(next)))
            {
                return merged.Select(cr => cr.CanMerge(next) ? cr.Merge(next) : cr).ToList();
            }
            merged.Add(next);
            return merged;
        });

        /// <summary>
        /// Same fold as for class registrations, using AppRegistration.CanMerge and Merge.
        /// </summary>
        private IEnumerable<AppRegistration> MergedAppRegistrations => _appRegistrations.Aggregate(new List<AppRegistration>(), (merged, next) =>
        {
            if (merged.Any(cr => cr.CanMerge(next)))
            {
                return merged.Select(cr => cr.CanMerge(next) ? cr.Merge(next) : cr).ToList();
            }
            merged.Add(next);
            return merged;
        });

        public ValidationResult Validate(IVariableExpander e, IEnumerable<IPackageFile> packageFiles)
        {
            var failed = new List<string>();
            // Any exception from a check is caught and its message becomes the failure, so checks
            // after the throwing one are skipped.
            try
            {
                var servers = _servers.Select(s => s.Add(MergedClassRegistrations.Where(c => c.References(s, e)))).ToList();
                var outProcServersNotInPackageFiles = MergedClassRegistrations
                    .Where(c => c.IsOutProc)
                    .Where(c => !packageFiles.Any(p => c.References(p, e)))
                    .ToList();
                if (outProcServersNotInPackageFiles.Any())
                {
                    failed.Add($"ComDeployment validation failed: The following ClassRegistration servers are not in the package: {Environment.NewLine}{string.Join(Environment.NewLine, outProcServersNotInPackageFiles)}");
                }

                // Lists each server for which any server, itself included, reports a conflict with
                // it.
                var conflicts = servers.Where(s1 => servers.Any(s2 => s2.Conflicts(s1))).ToList();
                if (conflicts.Any())
                {
                    failed.Add($"ComDeployment validation failed: The following ComServers have conflicting CLSIDs: {Environment.NewLine}{string.Join(Environment.NewLine, conflicts)}");
                }

                // Only registrations with a non-empty AppId that reference one of the servers are
                // checked, and an AppId counts as found when any unmerged app registration carries
                // it.
                var missingApps = MergedClassRegistrations
                    .Where(c => c.AppId != Guid.Empty)
                    .Where(r => _servers.Any(s => r.References(s, e)))
                    .Where(id => _appRegistrations.All(r => r.AppId != id.AppId)).ToList();
                if (missingApps.Any())
                {
                    failed.Add($"ComDeployment validation failed: The following CLSIDs reference AppIds that could not be found :{Environment.NewLine}{string.Join(Environment.NewLine, missingApps.Select(s=>s.Clsid))}");
                }
            }
            catch (Exception exception)
            {
                failed.Add(exception.Message);
            }

            return ValidationResult.FromMessages(failed);
        }

        /// <summary>
        /// packageDirectory is not used; removal is the same as Uninstall with id as the package
        /// id.
        /// </summary>
        public void Remove(DeploymentScope deployScope, IVariableExpander variableExpander, string id,
            string packageDirectory)
        {
            Uninstall(deployScope, variableExpander, id);
        }
    }
}
