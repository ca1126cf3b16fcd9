using System;
using System.IO;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Registry;
using Xunit;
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
        private readonly string _id = "sample-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        static ExampleTests()
        {
            // The library expands %SystemRoot% and %SystemDrive% from these, as Windows sets them.
            foreach (var variable in new[] { "SYSTEMROOT", "SYSTEMDRIVE" })
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                {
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
            Environment.ExitCode = 0;
            return ExampleProgram.Main(args);
        }

        private int Deploy() => Example("deploy", _package.Path, _deployFolder.Path, "-o", _usage.Path);

        private string Deployed(string file) => Path.Combine(_deployFolder.Path, _id, file);

        private Key PackageKey => Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{_id}");

        public void Dispose()
        {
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
            Assert.Equal(0, Deploy());

            Assert.Equal(File.ReadAllText(_package.File("readme.txt")), File.ReadAllText(Deployed("readme.txt")));
            Assert.True(File.Exists(Deployed("Programs.xml")));
            Assert.Equal(1, PackageKey.Read("Deployed").Object);
            Assert.Equal(Path.Combine(_deployFolder.Path, _id), PackageKey.Read("DeployedDir").Object);
            Assert.Equal("User", PackageKey.Read("RootHive").Object);
            Assert.Equal(_usage.Path, PackageKey.Read("UsageLocation").Object);
            var again = Assert.Throws<InvalidOperationException>(() => DeploymentScope.User.DedicatedDeploymentTarget(_deployFolder.Path, new PackageId(_id)));
            Assert.Equal($"{_id} already deployed in scope: User", again.Message);
            Assert.Equal(-1, Deploy());
        }

        [Fact]
        public void Without_a_licence_or_a_usage_location_the_deploy_is_refused_with_minus_25()
        {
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

            Assert.Equal(0, Example("run", _package.Path, "Other"));
            Assert.False(File.Exists(Deployed("launched.txt")));
            Assert.Equal(0, Example("run", _package.Path, "Launch"));

            Assert.True(File.Exists(Deployed("launched.txt")));
            Assert.Equal("Hello", Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{_id}\HKCU\Software\SampleApp").Read("Greeting").Object);
        }

        [Fact]
        public void Update_redeploys_the_package_over_the_deployed_one()
        {
            Assert.Equal(0, Deploy());
            File.WriteAllText(_package.File("readme.txt"), "version 2");
            File.WriteAllText(_package.File("added.txt"), "new in version 2");

            Assert.Equal(0, Example("update", _package.Path));

            Assert.Equal("version 2", File.ReadAllText(Deployed("readme.txt")));
            Assert.True(File.Exists(Deployed("added.txt")));
            Assert.Equal(_usage.Path, PackageKey.Read("UsageLocation").Object);
        }

        [Fact]
        public void Uninstall_removes_the_files_the_folder_and_the_key()
        {
            Assert.Equal(0, Deploy());

            Assert.Equal(0, Example("uninstall", _package.Path));

            Assert.False(Directory.Exists(Path.Combine(_deployFolder.Path, _id)));
            Assert.False(PackageKey.Exists());
            Assert.Equal(-1, Example("run", _package.Path, "Launch"));
        }
    }
}
