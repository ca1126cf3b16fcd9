/*
 * Runs the example program's Main for each command (deploy, run, update, uninstall) against a
 * generated sample package, then checks the files and current-user registry values left behind.
 * Each test instance gets its own package, deploy and usage folders and a random package id, so
 * registry keys and folders never overlap between tests. The constructor writes the sample package
 * before each test, and some tests edit it afterwards. Dispose uninstalls whatever is still
 * deployed before deleting the folders.
 */
using System;
using System.IO;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.Registry;
using Xunit;
using Path = System.IO.Path;
using ExampleProgram = Fennetia.Container.Example.Program;

namespace Fennetia.Tests
{
    /// <summary>
    /// The container library's jobs on the example's sample package, through the example's code
    /// path: deploy, run, update and uninstall for the current user.
    /// </summary>
    public class ExampleTests : IDisposable
    {
        private readonly TempFolder _package = new TempFolder();
        private readonly TempFolder _deployFolder = new TempFolder();
        private readonly TempFolder _usage = new TempFolder();
        /// <summary>
        /// "N" formats the Guid as 32 hex digits without hyphens, and the first 8 are kept, giving
        /// an id like "sample-3f2a9c1b" that also names the package key and the deployed subfolder.
        /// </summary>
        private readonly string _id = "sample-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        static ExampleTests()
        {
            // The library expands %SystemRoot% and %SystemDrive% from these, as Windows sets them.
            foreach (var variable in new[] { "SYSTEMROOT", "SYSTEMDRIVE" })
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                {
                    // An existing non-empty value is kept. The static constructor runs once for
                    // the type, before any test instance is built.
                    Environment.SetEnvironmentVariable(variable, "/");
                }
            }
        }

        public ExampleTests()
        {
            Packages.Sample(_package.Path, _id);
        }

        private static int Example(params string[] args)
        {
            // Resets the process exit code so each call to Main starts from the same state,
            // whatever an earlier call left.
            Environment.ExitCode = 0;
            return ExampleProgram.Main(args);
        }

        /// <summary>
        /// Deploy always passes a usage location with "-o". Without one, the refusal test shows the
        /// deploy returns -25.
        /// </summary>
        private int Deploy() => Example("deploy", _package.Path, _deployFolder.Path, "-o", _usage.Path);

        /// <summary>
        /// Deploying places the package's files in a subfolder named by the id, not directly in the
        /// deploy folder.
        /// </summary>
        private string Deployed(string file) => Path.Combine(_deployFolder.Path, _id, file);

        private Key PackageKey => Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{_id}");

        public void Dispose()
        {
            // Skips the uninstall when the test already uninstalled the package or the deploy was
            // refused, so cleanup never fails on a missing package.
            if (DeploymentScope.User.IsDeployed(_id))
            {
                Example("uninstall", _package.Path);
            }
            _package.Dispose();
            _deployFolder.Dispose();
            _usage.Dispose();
        }

        [Fact]
        public void Deploy_copies_the_files_and_writes_the_package_key_once()
        {
            // As the README's commands do, the package and deploy folders are relative to the current folder.
            var current = Environment.CurrentDirectory;
            // Both folder names are resolved against the package folder's parent, so this test
            // relies on both temp folders sharing one parent directory.
            Environment.CurrentDirectory = Path.GetDirectoryName(_package.Path);
            try
            {
                Assert.Equal(0, Example("deploy", Path.GetFileName(_package.Path), Path.GetFileName(_deployFolder.Path), "-o", _usage.Path));
            }
            finally
            {
                // Restored in finally so a throwing deploy cannot leave later tests resolving
                // paths against the wrong folder.
                Environment.CurrentDirectory = current;
            }

            Assert.Equal(File.ReadAllText(_package.File("readme.txt")), File.ReadAllText(Deployed("readme.txt")));
            Assert.True(File.Exists(Deployed("Programs.xml")));
            Assert.Equal(1, PackageKey.Read("Deployed").Object);
            Assert.Equal(Path.Combine(_deployFolder.Path, _id), PackageKey.Read("DeployedDir").Object);
            Assert.Equal("User", PackageKey.Read("RootHive").Object);
            Assert.Equal(_usage.Path, PackageKey.Read("UsageLocation").Object);
            // A second dedicated target for the same id in the same scope is rejected with this
            // exact message, and the example's deploy reports it as -1.
            var again = Assert.Throws<InvalidOperationException>(() => DeploymentScope.User.DedicatedDeploymentTarget(_deployFolder.Path, new PackageId(_id)));
            Assert.Equal($"{_id} already deployed in scope: User", again.Message);
            Assert.Equal(-1, Deploy());
        }

        [Fact]
        public void Without_a_licence_or_a_usage_location_the_deploy_is_refused_with_minus_25()
        {
            // The first call has no "-o", and the second enables licensing in the metadata. Both
            // are refused before anything is written, as the next two asserts check.
            Assert.Equal(-25, Example("deploy", _package.Path, _deployFolder.Path));
            Packages.WriteMetadata(_package.Path, _id, licensingEnabled: true);
            Assert.Equal(-25, Example("deploy", _package.Path, _deployFolder.Path, "-o", _usage.Path));

            Assert.False(PackageKey.Exists());
            Assert.False(Directory.Exists(Path.Combine(_deployFolder.Path, _id)));
        }

        [Fact]
        public void Run_starts_the_programs_of_its_run_condition_and_writes_the_app_registry()
        {
            Assert.Equal(0, Deploy());

            // A run condition that matches none of the launching program's conditions starts
            // nothing, so launched.txt is still absent afterwards.
            Assert.Equal(0, Example("run", _package.Path, "Other"));
            Assert.False(File.Exists(Deployed("launched.txt")));
            Assert.Equal(0, Example("run", _package.Path, "Launch"));

            Assert.True(File.Exists(Deployed("launched.txt")));
            // The app's registry writes land under the package key's HKCU subkey, not in the real
            // HKCU\Software\SampleApp.
            Assert.Equal("Hello", Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{_id}\HKCU\Software\SampleApp").Read("Greeting").Object);
        }

        [Fact]
        public void Update_redeploys_the_package_over_the_deployed_one()
        {
            Assert.Equal(0, Deploy());
            // The package is edited after deployment, so the asserts below can only pass if update
            // copies it again.
            File.WriteAllText(_package.File("readme.txt"), "version 2");
            File.WriteAllText(_package.File("added.txt"), "new in version 2");

            Assert.Equal(0, Example("update", _package.Path));

            Assert.Equal("version 2", File.ReadAllText(Deployed("readme.txt")));
            Assert.True(File.Exists(Deployed("added.txt")));
            // Update keeps the usage location given at deploy time, although the update call
            // passes no "-o".
            Assert.Equal(_usage.Path, PackageKey.Read("UsageLocation").Object);
        }

        [Fact]
        public void Uninstall_removes_the_files_the_folder_and_the_key()
        {
            Assert.Equal(0, Deploy());

            Assert.Equal(0, Example("uninstall", _package.Path));

            Assert.False(Directory.Exists(Path.Combine(_deployFolder.Path, _id)));
            Assert.False(PackageKey.Exists());
            // Once the package is uninstalled, running it fails with -1.
            Assert.Equal(-1, Example("run", _package.Path, "Launch"));
        }

        [Fact]
        public void Deploy_and_uninstall_join_com_servers_the_deployment_script_and_file_associations()
        {
            var clsid = Guid.NewGuid();
            var appId = Guid.NewGuid();
            Directory.CreateDirectory(_package.File("ProgData"));
            // Copies a built executable into the package to act as the out-of-process COM server.
            File.Copy(Path.Combine(Packages.OutputFolder, "AppAcceleratorV.exe"), _package.File("ProgData/server.exe"));
            File.WriteAllText(_package.File("ComDeployment.xml"),
                "<COM><OutOfProcServers><OutOfProcServer><Path>%DefaultDir%/ProgData/server.exe</Path></OutOfProcServer></OutOfProcServers></COM>");
            // Doubled braces in the interpolated strings are literal braces, so each key ends in
            // the usual registry form CLSID\{guid}.
            File.WriteAllText(_package.File("ComRegistryKeys.xml"), "<RegistryOperations>" +
                Write($@"HKLM\Software\Classes\CLSID\{{{clsid}}}", "", "Sample server") +
                Write($@"HKLM\Software\Classes\CLSID\{{{clsid}}}", "AppId", $"{{{appId}}}") +
                Write($@"HKLM\Software\Classes\CLSID\{{{clsid}}}\LocalServer32", "", "%DefaultDir%/ProgData/server.exe") +
                Write($@"HKLM\Software\Classes\AppId\{{{appId}}}", "", "Sample app") + "</RegistryOperations>");
            File.WriteAllText(_package.File("FileAssociations.xml"), "<RegistryOperations>" +
                Write(@"HKLM\Software\Classes\.fennetia-test", "", "Sample.Document") + "</RegistryOperations>");
            File.WriteAllText(_package.File("DeploymentScript.xml"), "<Deployment>" +
                "<Install><Programs>" + Script("PreInstall=\"false\"", "echo installed > installed.txt") + "</Programs></Install>" +
                "<Uninstall><Programs>" + Script("PreUninstall=\"true\"", "echo uninstalling > ../uninstalled.txt") + "</Programs></Uninstall></Deployment>");
            // The package's CLSID is expected under a per-package virtualised GUID in HKCU's
            // Wow6432Node classes, not under its own value.
            var virtualClass = Key.Create($@"HKEY_CURRENT_USER\Software\Classes\Wow6432Node\CLSID\{{{clsid.Virtualise(_id)}}}");
            var association = Key.Create(@"HKEY_CURRENT_USER\Software\Classes\.fennetia-test");

            Assert.Equal(0, Deploy());

            Assert.Equal($"{{{appId.Virtualise(_id)}}}", virtualClass.Read("AppId").Object);
            // The server's LocalServer32 command is expected to go through the launcher with
            // /ContainerRun, not to point at server.exe directly.
            Assert.Contains("AavLauncher32.exe\" /ContainerRun", (string)Key.Create(virtualClass + @"\LocalServer32").Read("").Object);
            Assert.True(Key.Create($@"HKEY_CURRENT_USER\Software\Classes\AppId\{{{appId.Virtualise(_id)}}}").Exists());
            Assert.Equal("Sample.Document", association.Read("").Object);
            Assert.True(File.Exists(Deployed("installed.txt")));

            Assert.Equal(0, Example("uninstall", _package.Path));

            Assert.False(virtualClass.Exists());
            Assert.False(association.Exists());
            // The uninstall script's "../" resolves from %DefaultDir% into the deploy folder
            // itself, so its output outlives the removed package subfolder.
            Assert.True(File.Exists(_deployFolder.File("uninstalled.txt")));
        }

        /// <summary>
        /// Builds one registry Write operation that sets a String value. An empty valueName targets
        /// the key's default value.
        /// </summary>
        private static string Write(string key, string valueName, string value) =>
            $"<Write><KeyName>{key}</KeyName><ValueName>{valueName}</ValueName><Value ValueType=\"String\">{value}</Value></Write>";

        /// <summary>
        /// Each script runs through /bin/sh -c in %DefaultDir% with a hidden window, and waits at
        /// most 30000 ms, that is 30 seconds.
        /// </summary>
        private static string Script(string stage, string command) =>
            $"<Program {stage}><RunCondition>Script</RunCondition><Path>/bin/sh</Path><Args>-c \"{command}\"</Args>" +
            "<WorkingDirectory>%DefaultDir%</WorkingDirectory><ProcessWindowStyle>Hidden</ProcessWindowStyle><WaitCondition Timeout=\"30000\" /></Program>";
    }
}
