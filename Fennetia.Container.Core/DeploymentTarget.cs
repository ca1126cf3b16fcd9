/*
 * Represents one package deployment, either dedicated to its own directory or shared from a source
 * directory, and carries out the file, registry and process work that the deploy, uninstall,
 * update and run workflows need. The factory methods choose the mode: a dedicated target owns a
 * deploy directory, while a shared target keeps package content at the source path and copies only
 * metadata files into the scope's per-package directory. The Register methods attach private
 * handlers to a Workflow's events, so most behaviour runs as callbacks in the order of
 * registration. Mutable state is limited to the root hive, the write-registry flag and a lazily
 * built variable expander, and the settings writer later reads all three.
 */
namespace Fennetia.Container.Core
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using Com;
	using DeploymentScript;
	using Fclp.Internals.Extensions;
	using FileAssociations;
	using global::Microsoft.Win32;
	using log4net;
	using Processes;
	using Registry;
	using Services;
	using Shortcuts;
	using Steps.Run;
	using ContainerVariables;
	using Licensing.Run;
	using UsageReporting;
	using global::Microsoft.Experimental.IO;
	using Utilities;
	using Path = System.IO.Path;

	/// <summary>
	/// A shared target is one built without a deploy directory, so _deployDir stays null and
	/// PackageDirectory falls back to _sourcePath. Most path properties below branch on that one
	/// fact.
	/// </summary>
	public class DeploymentTarget : IDeploymentTarget
	{
		public bool IsSharedDeployment => IsShared;

		/// <summary>
		/// Uses the source-path constructor, so the result is always a shared target.
		/// </summary>
		internal static DeploymentTarget Shared(FennetiaRootKey rootKey, DeploymentScope scope, string sourcePath, PackageId packageId)
		{
			return new DeploymentTarget(sourcePath, scope, rootKey, packageId);
		}

		/// <summary>
		/// Rebuilds a target from existing registry state; when the root key says the deployment is
		/// shared, the stored directory is treated as the source path rather than as a deploy
		/// directory.
		/// </summary>
		internal static DeploymentTarget Load(FennetiaRootKey rootKey, DeploymentScope scope, string deployDir, PackageId packageId)
		{
			return rootKey.IsSharedDeployment() ? new DeploymentTarget(deployDir, scope, rootKey, packageId) : new DeploymentTarget(rootKey, scope, deployDir, packageId);
		}

		/// <summary>
		/// A directory that does not exist yet is accepted, but an existing one must hold no files
		/// or subfolders, or this throws before any state is built.
		/// </summary>
		internal static DeploymentTarget Dedicated(FennetiaRootKey rootKey, DeploymentScope scope, string deployDir, PackageId packageId)
		{
			if (Directory.Exists(deployDir) && System.IO.Directory.EnumerateFileSystemEntries(deployDir).Any()) throw new InvalidOperationException($"{deployDir} is not empty");
			return new DeploymentTarget(rootKey, scope, deployDir, packageId);
		}

		private readonly ILog _log = LogManager.GetLogger("DeploymentTarget");
		private readonly string _deployDir;
		private readonly PackageId _packageId;
		private readonly FennetiaRootKey _rootKey;
		private readonly string _sourcePath;
		/// <summary>
		/// Defaults to the user hive until SetRootHive or PersistRootHiveKey replaces it;
		/// WriteDeploymentSettings records whatever value is held at that moment.
		/// </summary>
		private RootHive _rootHive = Registry.RootHive.User;
		private IVariableExpander _variableExpander;
		private bool _writeRegistryOnDeploy;

		private DeploymentTarget(string sourcePath, DeploymentScope scope, FennetiaRootKey rootKey, PackageId packageId)
		{
			// Trailing separators are stripped so that paths combined from the source path do not
			// get doubled slashes.
			_sourcePath = sourcePath.EnsureDoesNotEndWithSlash();
			DeployScope = scope;
			_rootKey = rootKey;
			_packageId = packageId;
		}

		private DeploymentTarget(FennetiaRootKey rootKey, DeploymentScope scope, string deployDir, PackageId packageId)
		{
			_rootKey = rootKey;
			DeployScope = scope;
			_deployDir = deployDir;
			_packageId = packageId;
		}

		public void Deploy(IDeployable deployable)
		{
			deployable.Deploy(DeployScope, VariableExpander, _packageId, PackageDirectory);
		}

		public void Deploy(IEnumerable<IDeployable> deployables)
		{
			deployables.ForEach(Deploy);
		}

		public void Remove(IRemovable removable)
		{
			removable.Remove(DeployScope, VariableExpander, _packageId, PackageDirectory);
		}

		public void Remove(IEnumerable<IRemovable> removables)
		{
			removables.ForEach(Remove);
		}

		public void Run(IRunnable runnable, IVariableExpander runVariableExpander)
		{
			runnable.Run(runVariableExpander);
		}

		public void Run(IEnumerable<IRunnable> runnables, IVariableExpander runVariableExpander)
		{
			runnables.ForEach(r => Run(r, runVariableExpander));
		}

		/// <summary>
		/// Built on first access and cached, so scope system variables and environment variables
		/// are captured once per target instance. Later changes to the environment are not seen.
		/// </summary>
		public IVariableExpander VariableExpander
		{
			get
			{
				return _variableExpander ?? (_variableExpander = DeployContextVariables.Default(PackageDirectory)
					.WithPackageId(_packageId)
					.WithRootHive(_rootKey.GetRootHive())
					.Build().Merge(DeployScope.SystemVariables).Merge(EnvironmentContextVariables.Create()));
			}
		}

		/// <summary>
		/// Unlike VariableExpander, this is rebuilt on each access and holds only the package
		/// directory and root hive, with no package id, scope or environment variables merged in.
		/// </summary>
		public IVariableExpander RootHiveExpander
		{
			get
			{
				return DeployContextVariables.Default(PackageDirectory)
					.WithRootHive(_rootKey.GetRootHive())
					.Build();
			}
		}

		private string TempFolder()
		{
			// A new GUID on every call keeps repeated fallback moves from colliding, e.g.
			// %TEMP%\Fennetia\<packageId>\<guid>.
			return Path.Combine(Path.GetTempPath(), $"Fennetia\\{_packageId}\\{Guid.NewGuid()}");
		}

		/// <summary>
		/// True for a null or empty deploy directory, which is always the case for targets built
		/// through Shared.
		/// </summary>
		private bool IsShared => string.IsNullOrEmpty(_deployDir);

		/// <summary>
		/// Falls back to the scope's per-package directory, which is where shared deployments keep
		/// their metadata files and tokens.
		/// </summary>
		private string NonSharedDir => _deployDir ?? DeployScope.NonSharedDir(_packageId);

		public RootHive RootHive()
		{
			return _rootKey.GetRootHive();
		}

		public bool ShouldWriteRegistryOnDeploy()
		{
			return _rootKey.GetWriteRegistryOnDeploy();
		}

		/// <summary>
		/// In shared mode nothing is created, because the deploy directory is null there.
		/// </summary>
		private void EnsureDirectoryExists()
		{
			if (IsShared)
				return;

			if (!LongPathDirectory.Exists(_deployDir))
				LongPathDirectory.Create(_deployDir);
		}

		/// <summary>
		/// The token file goes into NonSharedDir, which for a shared target is the scope directory,
		/// and this method does not create that directory.
		/// </summary>
		public void Add(UsageToken usageToken, string usageTokenName)
		{
			EnsureDirectoryExists();
			ProtectedUsageTokenFile.Create(Path.Combine(NonSharedDir, usageTokenName), usageToken, DeployScope);
		}

		public void Add(PackageFolder packageFolder)
		{
			EnsureDirectoryExists();
			// Shared targets get no package folders, since their content stays at the source path.
			if (!IsShared) packageFolder.Create(_deployDir);
		}

		public void Copy(IPackageFile packageFile)
		{
			// Usage token package files are skipped entirely by this path.
			if (packageFile is UsageTokenPackageFile)
				return;

			if (IsShared)
			{
				SharedCopy(packageFile);
			}
			else
			{
				EnsureDirectoryExists();
				Copy(packageFile, NonSharedDir);
			}
		}

		/// <summary>
		/// Only the metadata files whose names end with one of these names are copied into the
		/// scope directory; every other file of a shared package is left at the source.
		/// </summary>
		private void SharedCopy(IPackageFile packageFile)
		{
			if (!packageFile.FileName().EndsWith("AppRegistry.xml") &&
				!packageFile.FileName().EndsWith(ServicesFile.Name) &&
				!packageFile.FileName().EndsWith("FileAssociations.xml") &&
				!packageFile.FileName().EndsWith(ComRegistryKeysFile.Name) &&
				!packageFile.FileName().EndsWith(ComDeploymentFile.Name) &&
				!packageFile.FileName().EndsWith(ShortcutsFile.Name) &&
				!packageFile.FileName().EndsWith("DeploymentScript.xml"))
				return;

			EnsureDirectoryExists();
			Copy(packageFile, NonSharedDir);
		}

		/// <summary>
		/// When the copy throws an IOException, the file already at the destination is moved into a
		/// fresh temp folder and marked for deletion on reboot. The copy is then tried once more,
		/// and a second failure propagates to the caller.
		/// </summary>
		private void Copy(IPackageFile packageFile, string destinationFolder)
		{
			try
			{
				packageFile.CopyTo(destinationFolder);
			}
			catch (IOException e)
			{
				var tempDir = TempFolder();
				_log.Warn($"Failed to copy package file {packageFile}.", e);
				tempDir.EnsureDirectoryExists();
				var movedFile = packageFile.ChangeFolder(destinationFolder);
				_log.Info($"Moving package file {packageFile} to folder {tempDir}.");
				try
				{
					movedFile.MoveTo(tempDir).DeleteOnReboot();
				}
				catch (ArgumentException)
				{
					// If the move is rejected, the destination file itself is marked for deletion
					// on reboot instead.
					movedFile.DeleteOnReboot();
				}

				packageFile.CopyTo(destinationFolder);
			}
		}

		/// <summary>
		/// Only the DeployedDir value differs by mode: it holds the source path when shared and the
		/// deploy directory otherwise. SharedDeployment is written only for shared targets.
		/// </summary>
		private void WriteDeploymentSettings()
		{
			_rootKey.WriteDeploymentSetting(RegistryValueKind.DWord, 1, "Deployed");
			_rootKey.WriteDeploymentSetting(RegistryValueKind.String, _rootHive, "RootHive");
			_rootKey.WriteDeploymentSetting(RegistryValueKind.String, _writeRegistryOnDeploy, "WriteRegistryOnDeploy");
			if (IsShared)
			{
				_rootKey.WriteDeploymentSetting(RegistryValueKind.DWord, 1, "SharedDeployment");
				_rootKey.WriteDeploymentSetting(RegistryValueKind.String, _sourcePath, "DeployedDir");
			}
			else
			{
				_rootKey.WriteDeploymentSetting(RegistryValueKind.String, _deployDir, "DeployedDir");
			}
		}

		public override string ToString()
		{
			return _deployDir ?? "Shared deployment";
		}

		/// <summary>
		/// Each of these file properties builds a new wrapper on every access, so the file is read
		/// again each time its content is enumerated.
		/// </summary>
		public ShortcutsFile ShortcutsFile => new ShortcutsFile(FullPath(ShortcutsFile.Name));

		public IEnumerable<Shortcut> Shortcuts => ShortcutsFile.Shortcuts();

		private ServicesFile ServicesFile => new ServicesFile(FullPath(ServicesFile.Name));

		public IEnumerable<Services.Service> Services => ServicesFile.Services();

		private FileAssociationsFile FileAssociationsFile => new FileAssociationsFile(FullPath("FileAssociations.xml"));

		public IEnumerable<RegistryWriteEntry> FileAssociationsKeys => FileAssociationsFile.FileAssociationsKeys();

		private DeploymentScriptFile DeploymentScriptFile => new DeploymentScriptFile(FullPath("DeploymentScript.xml"));

		public DeploymentScript.DeploymentScript DeploymentScript => DeploymentScriptFile.DeploymentScript();

		public ComDeploymentFile ComDeploymentsFile()
		{
			return new ComDeploymentFile(FullPath(ComDeploymentFile.Name));
		}

		public ComRegistryKeysFile ComRegistryKeyFile()
		{
			return new ComRegistryKeysFile(FullPath(ComRegistryKeysFile.Name));
		}

		public void RemovePackageKeyFor(string sid)
		{
			// E.g. HKEY_USERS\<sid>\Software\Fennetia\AppAccelerator\<packageId>.
			var userPackageRootKey = new FennetiaRootKey(Path.Combine("HKEY_USERS", sid, $@"Software\Fennetia\AppAccelerator\{_packageId}"));
			userPackageRootKey.Delete();
		}

		/// <summary>
		/// Resolves to the same folder as NonSharedDir. For example, a dedicated target at
		/// C:\Apps\X maps ShortcutsFile.Name to C:\Apps\X\ that name.
		/// </summary>
		private string FullPath(string fileName)
		{
			return Path.Combine(IsShared ? DeployScope.NonSharedDir(_packageId) : _deployDir, fileName);
		}

		/// <summary>
		/// For shared targets, the metadata files copied into the scope directory are listed first,
		/// followed by every file under the source tree. Both sets are wrapped relative to
		/// PackageDirectory.
		/// </summary>
		public IEnumerable<IPackageFile> PackageFiles =>
			IsShared
				? LongPathDirectory.EnumerateFiles(NonSharedDir).Concat(LongPathDirectory.EnumerateFiles(PackageDirectory, SearchOption.AllDirectories)).Select(PackageFile)
				: LongPathDirectory.EnumerateFiles(PackageDirectory, SearchOption.AllDirectories).Select(PackageFile);

		/// <summary>
		/// Enumerated lazily; RemoveFiles materialises the list before deleting anything from it.
		/// </summary>
		private IEnumerable<PackageFolder> Directories => LongPathDirectory.EnumerateDirectories(PackageDirectory, SearchOption.AllDirectories).Select(d => new PackageFolder(PackageDirectory, d));

		private string PackageDirectory => _deployDir ?? _sourcePath;

		public void RemoveSharedFiles()
		{
			// Removes only the files at the top level of the scope directory, in file-name order,
			// and leaves the shared source files in place.
			LongPathDirectory.EnumerateFiles(DeployScope.NonSharedDir(_packageId)).Select(PackageFile).OrderBy(x => x.FileName()).ForEach(DeleteFile);
		}

		private IPackageFile PackageFile(string filePath)
		{
			return new PackageFile(PackageDirectory, filePath);
		}

		/// <summary>
		/// The delete is skipped when the file is already gone. A locked file (IOException) is
		/// marked for deletion on reboot. An access-denied file is first moved to a temp folder and
		/// marked there, and if the move throws ArgumentException the file is marked in place.
		/// </summary>
		private void DeleteFile(IPackageFile packageFile)
		{
			// The same RetryableAction setup, with 4 and a 50 ms interval, appears in
			// RemovePackageFolder with 3.
			var retryableAction = new RetryableAction(4, TimeSpan.FromMilliseconds(50), e => e);
			try
			{
				if (LongPathFile.Exists(packageFile.FilePath()))
				{
					retryableAction.Execute(packageFile.Delete);
				}
			}
			catch (IOException e)
			{
				_log.Debug(e);
				packageFile.DeleteOnReboot();
			}
			catch (UnauthorizedAccessException e)
			{
				_log.Debug(e);
				var tempDir = TempFolder();
				tempDir.EnsureDirectoryExists();
				try
				{
					packageFile.MoveTo(tempDir).DeleteOnReboot();
				}
				catch (ArgumentException)
				{
					packageFile.DeleteOnReboot();
				}
			}
		}

		private string ProtectedTokenPath()
		{
			// Throws rather than returning null, so callers that can accept a missing token check
			// HasProtectedToken first.
			if (!HasProtectedToken()) throw new InvalidOperationException($"No protected tokens found in {NonSharedDir}");
			// Only the top level is searched, and the first match wins when several files fit the
			// naming convention.
			return LongPathDirectory.EnumerateFiles(NonSharedDir, SearchOption.TopDirectoryOnly).First(f => ProtectedUsageTokenFile.NameConvention.IsMatch(f));
		}

		/// <summary>
		/// A missing directory yields false rather than an exception.
		/// </summary>
		public bool HasProtectedToken()
		{
			if (LongPathDirectory.Exists(NonSharedDir))
			{
				return LongPathDirectory.EnumerateFiles(NonSharedDir, SearchOption.TopDirectoryOnly).Any(f => ProtectedUsageTokenFile.NameConvention.IsMatch(f));
			}

			return false;
		}

		public string UsageTokenFilename()
		{
			return Path.GetFileName(ProtectedTokenPath());
		}

		public UsageToken UsageToken()
		{
			return ProtectedUsageTokenFile.Load(ProtectedTokenPath(), DeployScope).UsageToken;
		}

		public DeploymentScope DeployScope { get; }

		public String ProgramId => _rootKey.ProgramId();

		public void RemoveFiles()
		{
			if (IsShared)
			{
				RemoveSharedFiles();
			}
			else
			{
				// OrderBy on a bool puts false before true, so chmetadata.json is deleted after
				// every other file. For files a.dll, chmetadata.json and b.txt, the order is
				// a.dll, b.txt, chmetadata.json.
				foreach (var packageFile in PackageFiles.OrderBy(f => f.FileName().Equals("chmetadata.json")))
				{
					DeleteFile(packageFile);
				}

				// ToList snapshots the folders first, so deleting them does not change the
				// sequence being enumerated.
				foreach (var directory in Directories.ToList())
				{
					directory.Delete();
				}
			}
		}

		public void TerminateRunningProcesses(IProcessService processService)
		{
			// Only processes launched from the package's ProgData folder are candidates. Those
			// matching a service declared in the package's services file are left running.
			var containerProgDataPath = IsShared ? Path.Combine(_sourcePath, "ProgData") : Path.Combine(_deployDir, "ProgData");
			processService.GetInDirectory(containerProgDataPath).Where(p => p.IsLaunchedIn(containerProgDataPath) && !p.IsService(Services, VariableExpander)).ToList().ForEach(p => p.Terminate());
		}

		public void RemoveRunToken()
		{
			var roaming = RunTokenStore.Roaming;
			var local = RunTokenStore.Local;
#pragma warning disable 612
			// The Common store is used under a suppressed obsolete warning, so tokens in it are
			// still cleared on uninstall.
			var common = RunTokenStore.Common;
#pragma warning restore 612
			if (roaming.HasToken(_packageId)) roaming.Remove(_packageId);
			if (local.HasToken(_packageId)) local.Remove(_packageId);
			if (common.HasToken(_packageId)) common.Remove(_packageId);
		}

		public void SetRootHive(RootHive rootHive)
		{
			_rootHive = rootHive;
		}

		public void SetWriteRegistryOnDeploy(bool writeRegistryOnDeploy)
		{
			_writeRegistryOnDeploy = writeRegistryOnDeploy;
		}

		/// <summary>
		/// Root hive validation here checks the in-memory _rootHive, because the registry key may
		/// not exist yet on a first deploy.
		/// </summary>
		public void RegisterDeploy(Workflow deployWorkflow)
		{
			deployWorkflow.OnStarted += LogDeploymentStarted;

			deployWorkflow.OnValidationStarted += ValidateWritePermissions;
			deployWorkflow.OnValidationStarted += ValidateRootHive;

			deployWorkflow.OnExecuteStarted += WriteDeploySettings;

			deployWorkflow.OnFinished += LogDeploymentFinished;
		}

		/// <summary>
		/// The uninstall validation checks the root hive stored under the root key. Processes are
		/// terminated only after validation completes. Files are removed before the package folder,
		/// and the package key is deleted after the folder.
		/// </summary>
		public void RegisterUninstall(Workflow uninstallWorkflow)
		{
			uninstallWorkflow.OnStarted += LogUninstallStarted;

			uninstallWorkflow.OnValidationStarted += ValidateUninstall;
			uninstallWorkflow.OnValidationStarted += ValidateRootHiveKey;
			uninstallWorkflow.OnValidationFinished += TerminateRunningProcesses;

			uninstallWorkflow.OnFinished += RemoveRunToken;
			uninstallWorkflow.OnFinished += RemoveFiles;
			uninstallWorkflow.OnFinished += RemovePackageFolder;
			uninstallWorkflow.OnFinished += RemovePackageKey;

			uninstallWorkflow.OnFinished += LogUninstallFinished;
		}

		/// <summary>
		/// Persisting the root hive and write-registry flag is registered before RemovePackageKey
		/// deletes the key. The deploy workflow's WriteDeploySettings then writes those held values
		/// back, so they survive the update.
		/// </summary>
		public void RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow)
		{
			uninstallWorkflow.OnStarted += LogUpdateStarted;

			uninstallWorkflow.OnValidationStarted += ValidateRootHiveKey;
			uninstallWorkflow.OnValidationStarted += ValidateUninstall;
			uninstallWorkflow.OnValidationFinished += TerminateRunningProcesses;

			uninstallWorkflow.OnFinished += PersistRootHiveKey;
			uninstallWorkflow.OnFinished += PersistWriteRegistryOnDeploy;
			uninstallWorkflow.OnFinished += RemoveFiles;
			uninstallWorkflow.OnFinished += RemovePackageFolder;
			uninstallWorkflow.OnFinished += RemovePackageKey;

			deployWorkflow.OnValidationStarted += ValidateWritePermissions;
			deployWorkflow.OnExecuteStarted += WriteDeploySettings;

			deployWorkflow.OnFinished += LogUpdateFinished;
		}

		public void RegisterRun(Workflow runWorkflow)
		{
			runWorkflow.OnValidationStarted += ValidateRootHiveKey;
			// A guard is begun when execution starts, but only the failure path ends it here; on
			// success EndGuard has to be called by the caller.
			runWorkflow.OnExecuteStarted += (s, e) => GuardStep.BeginGuard(_packageId).Execute();
			runWorkflow.OnFailed += (s, e) => EndGuard();
		}

		public void ValidateUpdate(Workflow uninstallWorkflow)
		{
			uninstallWorkflow.OnValidationStarted += ValidateUpdate;
		}

		private void ValidateUpdate(object sender, ValidationEventArgs e)
		{
			e.Add(ValidateUpdate());
		}

		/// <summary>
		/// Every failed check adds a message, so one result can report several problems. The
		/// version check runs only for dedicated targets; it compares the deployed exe's file
		/// version against the component found at the default package directory.
		/// </summary>
		private ValidationResult ValidateUpdate()
		{
			var messages = new List<string>();

			if (!IsShared)
			{
				var exeToUpdateVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(
					Path.Combine(NonSharedDir, "Fennetia.Container.Deployment.exe")).FileVersion);
				// The fully qualified name is needed because this class has its own private
				// PackageDirectory property.
				var updateVersion = new Version(VersionedComponent.Deployment(global::Fennetia.Container.Core.PackageDirectory.DefaultLocation).Version);

				if (!VersionCompatibility.Validate(exeToUpdateVersion, updateVersion, VersionCompatibility.AreValidUpdateVersions))
				{
					messages.Add($"Version {exeToUpdateVersion} cannot be directly updated to version {updateVersion}. Please uninstall version {exeToUpdateVersion} before installing {updateVersion}.");
				}
			}

			if (!DeployScope.IsDeployed(_packageId))
			{
				messages.Add($"{_packageId} is not deployed in scope: {_rootKey}");
			}

			// Writability is checked on NonSharedDir, which for a shared target is the scope
			// directory rather than the source.
			if (!NonSharedDir.IsWritable())
			{
				messages.Add(NonSharedDir + " is not writeable");
			}

			return ValidationResult.FromMessages(messages);
		}

		private void PersistRootHiveKey(object sender, EventArgs e)
		{
			_rootHive = _rootKey.GetRootHive();
		}

		private void PersistWriteRegistryOnDeploy(object sender, EventArgs e)
		{
			_writeRegistryOnDeploy = _rootKey.GetWriteRegistryOnDeploy();
		}

		private void RemovePackageKey(object sender, EventArgs eventArgs)
		{
			_log.Info("Removing package key");
			RemovePackageKey();
		}

		private void RemovePackageKey()
		{
			_rootKey.Delete();
		}

		private void RemovePackageFolder(object sender, EventArgs eventArgs)
		{
			_log.Info("Removing package folder");
			RemovePackageFolder();
		}

		private void RemovePackageFolder()
		{
			// The folder is given as its own root so the whole per-package directory is removed.
			// If it is still locked or denied after the retries, it is marked for deletion on
			// reboot instead.
			var packageFolder = new PackageFolder(NonSharedDir, NonSharedDir);
			var retryableAction = new RetryableAction(3, TimeSpan.FromMilliseconds(50), e => e);
			try
			{
				retryableAction.Execute(packageFolder.Delete);
			}
			catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
			{
				packageFolder.DeleteOnReboot();
				_log.Info("Marking folder for deletion on reboot: " + NonSharedDir);
			}
		}

		private void RemoveFiles(object sender, EventArgs eventArgs)
		{
			_log.Info("Removing package files");
			RemoveFiles();
		}

		private void RemoveRunToken(object sender, EventArgs eventArgs)
		{
			_log.Info("Removing run tokens");
			RemoveRunToken();
		}

		private void LogUninstallStarted(object sender, EventArgs e)
		{
			_log.Info($"Uninstall started from scope '{DeployScope}'.");
		}

		private void LogUninstallFinished(object sender, EventArgs e)
		{
			_log.Info($"Uninstall finished from scope '{DeployScope}'.");
		}

		private void LogDeploymentStarted(object sender, EventArgs e)
		{
			_log.Info($"Deployment started to scope '{DeployScope}'");
		}

		private void LogDeploymentFinished(object sender, EventArgs e)
		{
			_log.Info($"Deployment finished to scope '{DeployScope}'.");
		}

		private void LogUpdateStarted(object sender, EventArgs e)
		{
			_log.Info($"Update started to scope '{DeployScope}'");
		}

		private void LogUpdateFinished(object sender, EventArgs e)
		{
			_log.Info($"Update finished to scope '{DeployScope}'");
		}

		private void TerminateRunningProcesses(object sender, ValidationEventArgs e)
		{
			TerminateRunningProcesses(new ProcessService());
		}

		/// <summary>
		/// Both checks run and their failures are combined, so a user without rights and a
		/// read-only folder are reported together.
		/// </summary>
		private void ValidateUninstall(object sender, ValidationEventArgs args)
		{
			var result = ValidationResult.Success;

			if (!DeployScope.IsAllowedToUninstallByCurrentUser())
			{
				result = result.Add(ValidationResult.Failure(
					$"Can not uninstall package {_packageId} because user does not have sufficient rights."));
			}

			if (!NonSharedDir.IsWritable())
			{
				result = result.Add(ValidationResult.Failure(NonSharedDir + " is not writeable"));
			}

			args.Add(result);
		}

		private void WriteDeploySettings(object sender, DeploymentEventArgs e)
		{
			WriteDeploymentSettings();
		}

		private void ValidateWritePermissions(object sender, ValidationEventArgs e)
		{
			var result = ValidationResult.Success;

			if (!NonSharedDir.IsWritable())
			{
				result = result.Add(ValidationResult.Failure(NonSharedDir + " is not writeable"));
			}

			e.Add(result);
		}

		private void ValidateRootHive(object sender, ValidationEventArgs e)
		{
			var result = ValidationResult.Success;

			if (_rootHive.Equals(Registry.RootHive.Invalid)) { result = result.Add(ValidationResult.Failure("The root hive is not valid. Supported root hives are 'machine' or 'user'.")); }

			// The argument is true for non-user scopes. A hive can fail here even when it passed
			// the Invalid check above, and both failures are then reported.
			if (!_rootHive.IsPermissible(!DeployScope.IsUser))
			{
				result = result.Add(
					ValidationResult.Failure($"The root hive '{_rootHive}' is not valid for a user deploy.")
					);
			}

			e.Add(result);
		}

		private void ValidateRootHiveKey(object sender, ValidationEventArgs e)
		{
			var result = ValidationResult.Success;
			// Unlike ValidateRootHive, this reads the hive stored under the root key, since
			// uninstall, update and run all expect an existing deployment.
			result = result.Add(_rootKey.HasValidRootHive(!DeployScope.IsUser));

			e.Add(result);
		}

		public void EndGuard()
		{
			GuardStep.EndGuard(_packageId).Execute();
		}

		public void RecordUninstallAttempted()
		{
			// The usage store is persisted for the package before the event is recorded, and
			// uninstall records synchronously.
			var usage = ContainerUsage.Create(DeployScope);
			usage.Persist(_packageId);
			usage.Record(_packageId, UsageEvent.UninstallAttempted.ToString());
		}

		public void RecordDeploymentDone()
		{
			var usage = ContainerUsage.Create(DeployScope);
			usage.Persist(_packageId);
			// Deployment completion is recorded through RecordAsync, unlike
			// RecordUninstallAttempted.
			usage.RecordAsync(_packageId, UsageEvent.DeploymentDone.ToString());
		}

		public void RemoveUsageLocation()
		{
			_rootKey.DeleteDeploymentSetting("UsageLocation");
		}

		public void RemoveToken()
		{
			// A missing token is not an error here, which avoids the exception ProtectedTokenPath
			// would otherwise throw.
			if (!HasProtectedToken()) return;
			var tokenPathToRemove = ProtectedTokenPath();
			if (tokenPathToRemove != null) File.Delete(tokenPathToRemove);
		}

		public void PersistUsageLocation(string usageLocation)
		{
			_rootKey.WriteDeploymentSetting(RegistryValueKind.String, usageLocation, "UsageLocation");
		}

		public string UsageLocation()
		{
			return _rootKey.UsageLocation();
		}
	}

	/// <summary>
	/// Marker attribute with no members, usable on classes, properties and fields.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
	public class ExpandVariablesAttribute : Attribute
	{
	}
}
