using System;
using System.Linq;
using Fennetia.Container.Core.Com.SerializationObjects;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Microsoft.Win32;

namespace Fennetia.Container.Core.Com
{
    /// <summary>
    /// Represents a registry structure relating a Clsid to a command line value and exists withing a RegistryHive.
    ///
    /// Because a .dll or an .exe is represented by a command line, an instance always represents both the structure and the implementation.
    /// </summary>
    internal class ClassRegistration
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("ClassRegistration");
        private readonly ComKey _rootKey;

        private ClassRegistration(Guid guid, ComKey comKey)
        {
            Clsid = guid;
            _rootKey = comKey;
        }

        /// <summary>
        /// Wow-ness comes from the root key alone, so a registration keeps it through every
        /// transform except ToWow.
        /// </summary>
        public bool IsWow => _rootKey.IsWow;

        public Guid Clsid { get; }

        /// <summary>
        /// True whenever a command value exists, even when CommandLine returns CommandLine.Empty
        /// because no executable was found.
        /// </summary>
        public bool IsOutProc => HasCommandLine;

        #region Factories

        /// <summary>
        /// Create an instance rooted at the native clsid key of the given RegistryHive.
        /// </summary>
        public static ClassRegistration NonWow(Guid clsid, RegistryHive hive)
        {
            // The doubled braces give literal braces around the Guid in the key name, e.g.
            // software\classes\clsid\{<guid>}.
            return new ClassRegistration(clsid,
                        new ComKey(new Path(hive,
                            $"software\\classes\\clsid\\{{{clsid}}}"),
                            Enumerable.Empty<RegistryValue>()));
        }

        /// <summary>
        /// Create an instance rooted at the wow6432node clsid key of the given RegistryHive.
        /// </summary>
        public static ClassRegistration Wow(Guid clsid, RegistryHive hive)
        {
            return new ClassRegistration(clsid,
                new ComKey(new Path(hive,
                    $"software\\classes\\wow6432node\\clsid\\{{{clsid}}}"),
                    Enumerable.Empty<RegistryValue>()));
        }

        #endregion


        internal bool CanAdd(ComKey key)
        {
            return _rootKey.CanAdd(key);
        }

        internal void Add(ComKey key)
        {
            _rootKey.Add(key);
        }

        public void Register(DeploymentScope scope, IVariableExpander expander)
        {
            Log.Debug($"Deployed {_rootKey}");
            // The key's paths are prefixed with the scope's hive, so one registration can be
            // written under whichever hive the scope selects.
            var registryPath = new PathTransformPrefix(Path.Create(scope.RegistryHive));
            _rootKey.Write(expander, registryPath);
        }

        public bool References(IPackageFile packageFile, IVariableExpander e)
        {
            // Paths are compared after expansion and case-insensitively. Without a command value
            // this is false.
            return HasCommandLine && CommandLine.Expand(e).Executable.Equals(packageFile.FilePath(), StringComparison.OrdinalIgnoreCase);
        }

        public bool References(ComServer comServer, IVariableExpander e)
        {
            return HasCommandLine && comServer.Has(CommandLine.Expand(e));
        }

        /// <summary>
        /// Whether ClassRegistrations can be merged to 1
        /// </summary>
        public bool CanMerge(ClassRegistration other)
        {
            // A matching clsid alone is not enough, because native and wow6432node registrations
            // live under different keys and stay separate.
            return Clsid.Equals(other.Clsid) && IsWow == other.IsWow;
        }

        /// <summary>
        /// Single registration containing entries from both other and this.
        /// 
        /// Note: This operation is commutative,
        /// this.Merge(other) == other.Merge(this)
        /// </summary>
        public ClassRegistration Merge(ClassRegistration other)
        {
            // These checks mirror CanMerge. Callers that test CanMerge first never reach the
            // throws.
            if (!Clsid.Equals(other.Clsid))
            {
                throw new InvalidOperationException($"Cannot merge {this} with {other}. Not same CLSID");
            }
            if (IsWow != other.IsWow)
            {
                throw new InvalidOperationException($"Cannot merge {this} with {other}. One is Wow, the other isn't");
            }

            // This is a tree merge.
            // We have a tree <HKCU, X>:= HKCU; children <Value: hello>, <HKLM;<value: bye>>
            // and a tree HKLM := HKLM; children <key: <value: fromm2>>
            // and we want HKCU := HKCU; children <value: hello>, <HKLM; children <value: bye>, <key <value: fromm2>>>

            if (other._rootKey.Hive == RegistryHive.CurrentUser)
            {
                // so if the roots are HKLM, HKCU merge the HKLM to the HKCU 
                if (!_rootKey.Hive.Equals(other._rootKey.Hive))
                {
                    // When only other is rooted at CurrentUser, the call is swapped so the
                    // CurrentUser tree becomes the root whichever side it came from.
                    return other.Merge(this); // Still Commutative!
                }
            }
            // The clone keeps this registration's own tree unchanged by the merge.
            var thisClone = _rootKey.DeepClone();
            var hiveVisitor = new Visitors.HiveVisitor(_rootKey.Hive);
            other._rootKey.Accept(hiveVisitor);

            // Other's tree is transformed with this root's hive before it is added as a child,
            // giving the merged tree a single root hive.
            thisClone.Add(other._rootKey.Transform(new Visitors.HiveVisitor(_rootKey.Hive)));
            return new ClassRegistration(Clsid, thisClone);
        }

        public ClassRegistration ToWow()
        {
            return new ClassRegistration(Clsid, _rootKey.Transform(new Visitors.WowVisitor()));
        }

        public ClassRegistration VirtualizeClsid(string packageId)
        {
            // Both the Clsid property and the keys take the per-package virtual id, so CanMerge on
            // the result compares virtual ids.
            return new ClassRegistration(Clsid.Virtualise(packageId), _rootKey.Transform(new Visitors.ClsidVirtualisationVisitor(packageId)));
        }

        public ClassRegistration VirtualizeAppId(string packageId)
        {
            return new ClassRegistration(Clsid, _rootKey.Transform(new Visitors.AppIdValueVirtualisationVisitor(packageId)));
        }

        public ClassRegistration UpdateServerValue(CommandLine commandLine)
        {
            return new ClassRegistration(Clsid, _rootKey.Transform(new Visitors.ServerValueVisitor(commandLine)));
        }

        public ClassRegistration RemoveInvalidValues()
        {
            return new ClassRegistration(Clsid, _rootKey.Transform(new Visitors.RemoveInvalidClassValuesVisitor()));
        }

        public void Uninstall(DeploymentScope scope, IVariableExpander expander)
        {
            _rootKey.Delete(expander, new PathTransformPrefix(Path.Create(scope.RegistryHive)));
            // The WowVisitor-transformed copy is deleted as well, so uninstall covers both the
            // native and the wow6432node forms.
            _rootKey.Transform(new Visitors.WowVisitor()).Delete(expander, new PathTransformPrefix(Path.Create(scope.RegistryHive)));
        }

        public override string ToString()
        {
            return $"ClassRegistration {_rootKey} {(HasCommandLine ? CommandLine.ToString() : string.Empty)}";
        }

        private RegistryValue CommandValue
        {
            get
            {
                // The tree is walked on every access, so HasCommandLine followed by CommandLine
                // runs the visitor more than once.
                var visitor = new Visitors.CommandValueVisitor();
                _rootKey.Accept(visitor);
                return visitor.CommandValue;
            }
        }

        public bool HasCommandLine => CommandValue != null;

        public CommandLine CommandLine
        {
            get
            {
                // This throws rather than returning Empty, so callers test HasCommandLine first.
                if (!HasCommandLine)
                {
                    throw new InvalidOperationException($"{_rootKey} has no command value");
                }
                var commandLine = new CommandLine(CommandValue.Value);

                // A command value without an executable yields CommandLine.Empty instead of a
                // partly parsed command line.
                if (commandLine.HasExecutable)
                {
                    return commandLine;
                }

                return CommandLine.Empty;
            }
        }

        public bool HasHive(RegistryHive hive)
        {
            return _rootKey.Hive == hive;
        }

        public Guid AppId
        {
            get
            {
                var visitor = new Visitors.AppIdValueVisitor();
                _rootKey.Accept(visitor);
                // Validate treats Guid.Empty as meaning the class has no AppId.
                return visitor.AppId;
            }
        }

        public bool IsInProcServer => InprocServer32Value != null;

        public string InprocServer32
        {
            get
            {
                var val = InprocServer32Value;
                if (val == null)
                {
                    throw new InvalidOperationException($"{_rootKey} does not have InprocServer32 value");
                }
                return val.Value;
            }
        }

        public bool Exists(IVariableExpander e)
        {
            return _rootKey.Exists(e);
        }

        /// <summary>
        /// This is null when the InprocServer32 child is missing or lacks the value looked up, and
        /// IsInProcServer relies on that.
        /// </summary>
        private RegistryValue InprocServer32Value => _rootKey.Child("InprocServer32")?.Value(string.Empty);
    }
}
