/*
 * Exercises the container library's rules against real temporary folders, the registry, child
 * processes and a local HTTP listener, one rule per test. Each test builds its input files in a
 * TempFolder that its using block disposes. Tests that touch shared state outlive the test, so
 * they either use a fresh GUID-based package id or restore that state afterwards; this covers
 * registry keys, PATH and Environment.ExitCode. Expected failures are checked by their message and
 * by the negative code that Errors.Map or a ValidationResult gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Aav;
using Fennetia.Container.Core.AppRegistry;
using Fennetia.Container.Core.Com;
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.DeploymentScript;
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.Licensing;
using Fennetia.Container.Core.Licensing.DeployAccessToken;
using Fennetia.Container.Core.Licensing.PackageAuthorisation;
using Fennetia.Container.Core.Licensing.UsageReporting;
using Fennetia.Container.Core.Programs;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Services;
using Fennetia.Container.Core.Shortcuts;
using Fennetia.Container.Core.Steps.Validation;
using Fennetia.Container.Core.UsageReporting;
using Microsoft.Win32;
using Xunit;
using Path = System.IO.Path;

namespace Fennetia.Tests
{
    /// <summary>
    /// The rules the library's jobs rest on, on real files and Mono's registry.
    /// </summary>
    public class CoreTests
    {
        [Fact]
        public void Workflow_raises_its_phases_in_order_and_stops_on_a_failed_validation_with_its_code()
        {
            using (var folder = new TempFolder())
            {
                // A GUID in the package id keeps this target's registry state apart from every
                // other run and test.
                var target = DeploymentScope.User.DedicatedDeploymentTarget(folder.Path, new PackageId("workflow-" + Guid.NewGuid().ToString("N")));
                var phases = new List<string>();
                var workflow = new Workflow(target);
                workflow.OnStarted += (s, e) => phases.Add("started");
                workflow.OnValidationStarted += (s, e) => phases.Add("validation started");
                workflow.OnValidationFinished += (s, e) => phases.Add("validation finished");
                workflow.OnExecuteStarted += (s, e) => phases.Add("execute started");
                workflow.OnExecuteFinished += (s, e) => phases.Add("execute finished");
                workflow.OnFinished += (s, e) => phases.Add("finished");
                workflow.OnFailed += (s, e) => phases.Add("failed");
                // A second, named handler on OnFinished shows the event takes more than one
                // subscriber; it adds nothing to phases.
                workflow.OnFinished += IgnoreEvent;

                // With no steps added, the run passes through all six phases in order, and
                // OnFailed is never raised.
                workflow.Run();
                Assert.Equal(new[] { "started", "validation started", "validation finished", "execute started", "execute finished", "finished" }, phases);

                phases.Clear();
                // The file "missing" is never created, so this usage-location check fails.
                workflow.AddValidationStep(new AssertUsageLocationValid(folder.File("missing")));
                var failure = Assert.Throws<DeploymentValidationException>(() => workflow.Run());
                Assert.Equal($"Usage location: \"{folder.File("missing")}\" does not exist.", failure.Message);
                Assert.Equal(-25, Environment.ExitCode);
                // After a failed validation the phases stop: there is no "validation finished",
                // and neither execute event is raised before "failed".
                Assert.Equal(new[] { "started", "validation started", "failed" }, phases);
                // Environment.ExitCode is process-wide, so the -25 set by the failed run is
                // cleared here to keep it from leaking into later tests or the runner's exit
                // status.
                Environment.ExitCode = 0;
            }
        }

        private static void IgnoreEvent(object sender, EventArgs e)
        {
        }

        [Fact]
        public void Package_directory_tells_tokens_configuration_excluded_and_plain_files_apart()
        {
            using (var package = new TempFolder())
            {
                // Licensing is enabled, so the token files below are checked by
                // ValidateTokenFiles.
                Packages.WriteMetadata(package.Path, "classified", licensingEnabled: true);
                foreach (var file in new[] { "deploy-access-classified.token", "usage-a.token", "Shortcuts.xml", "signing.pfx", "packaging-report.json", "plain.txt", "sub/nested.txt", "ProgData/data.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(package.File(file)));
                    File.WriteAllText(package.File(file), "x");
                }

                var directory = new PackageDirectory(package.Path);
                // Keys are paths relative to the package root, with the "+ 1" dropping the
                // separator, and values are the class names the directory gave each file;
                // "sub/nested.txt" becomes a PackageFile entry.
                var unmatched = directory.UnmatchedFiles.ToDictionary(f => f.FilePath().Substring(package.Path.Length + 1), f => f.GetType().Name);

                Assert.Equal("DeployAccessTokenFile", unmatched["deploy-access-classified.token"]);
                Assert.Equal("UsageTokenPackageFile", unmatched["usage-a.token"]);
                Assert.Equal("ShortcutsFile", unmatched["Shortcuts.xml"]);
                Assert.Equal("ExcludedFile", unmatched["signing.pfx"]);
                Assert.Equal("ExcludedFile", unmatched["packaging-report.json"]);
                Assert.Equal("PackageFile", unmatched["sub/nested.txt"]);
                // Files under ProgData are left out of UnmatchedFiles and are reached only through
                // SubFilesOf("ProgData").
                Assert.False(unmatched.ContainsKey("ProgData/data.txt"));
                Assert.Equal(new[] { package.File("ProgData/data.txt") }, directory.SubFilesOf("ProgData").Select(f => f.FilePath()));
                Assert.True(directory.HasDeployAccessTokenFile);
                // A single deploy-access token passes the check without throwing.
                directory.ValidateTokenFiles();

                File.WriteAllText(package.File("deploy-refresh-classified.token"), "x");
                // Adding a second token file, here a deploy-refresh one, makes the same check
                // throw InvalidLicenceException.
                Assert.Equal("Package has more than one license token file.", Assert.Throws<InvalidLicenceException>(() => directory.ValidateTokenFiles()).Message);
            }
        }

        [Fact]
        public void Errors_map_each_failure_to_its_documented_code()
        {
            // The dictionary is keyed by exception instances, so every entry is distinct. The code
            // of a missing or invalid configuration file depends on its ConfigurationType;
            // Programs gives -3 and Eula gives -16. A DeploymentValidationException maps to -1
            // whatever code it was built with, which is why Program.Main falls back to
            // Environment.ExitCode for it.
            var codes = new Dictionary<Exception, int>
            {
                { new ConfigurationFileNotFoundException(ConfigurationType.Programs, "Programs.xml", "missing"), -3 },
                { new ConfigurationFileNotFoundException(ConfigurationType.Eula, "Eula.rtf", "missing"), -16 },
                { new InvalidConfigurationFileException(ConfigurationType.DeploymentScript, "DeploymentScript.xml", "invalid"), -23 },
                { new InvalidConfigurationFileException(ConfigurationType.ComRegistryKeys, "ComRegistryKeys.xml", "invalid"), -21 },
                { new RunProgramException("failed", new Exception()), -14 },
                { new InvalidUsageTokenFileException("invalid"), -18 },
                { new UsageReportingException("failed"), -19 },
                { new InvalidServiceException("invalid"), -22 },
                { new InvalidPackageException("invalid"), -24 },
                { new InvalidLicenceException("invalid"), -25 },
                { new AggregateInvalidLicenceException("invalid"), -25 },
                { new DeploymentValidationException("invalid", -4), -1 },
            };

            // Assert.All checks every pair and reports each one that does not match.
            Assert.All(codes, c => Assert.Equal(c.Value, Errors.Map(c.Key)));
        }

        [Fact]
        public void Deployment_scope_accepts_only_a_permissible_root_hive_from_the_package_key()
        {
            var id = "hive-" + Guid.NewGuid().ToString("N");
            // The key for this id sits under HKEY_CURRENT_USER, where the user scope looks for the
            // package's deployment settings.
            var rootKey = new FennetiaRootKey($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{id}");
            try
            {
                rootKey.WriteDeploymentSetting(RegistryValueKind.String, RootHive.User, "RootHive");
                Assert.False(DeploymentScope.User.IsDeployed(id));
                // A RootHive value alone does not make the package count as deployed, yet
                // GetRootHive already reads it back.
                Assert.Equal(RootHive.User, DeploymentScope.User.GetRootHive(id));

                rootKey.WriteDeploymentSetting(RegistryValueKind.String, RootHive.Machine, "RootHive");
                // The user scope refuses a Machine root hive, and its message names the value.
                Assert.Contains("'Machine'", Assert.Throws<InvalidOperationException>(() => DeploymentScope.User.GetRootHive(id)).Message);

                rootKey.WriteDeploymentSetting(RegistryValueKind.String, "Elsewhere", "RootHive");
                // A value that names no root hive is refused with a different message.
                Assert.Contains("is not valid", Assert.Throws<InvalidOperationException>(() => DeploymentScope.User.GetRootHive(id)).Message);
                // Load still picks the user scope for this id, even while its stored root hive is
                // invalid.
                Assert.Equal(DeploymentScope.User, DeploymentScope.Load(id));
            }
            finally
            {
                // The key is deleted in finally, so a failed assertion leaves no registry state
                // behind.
                rootKey.Delete();
            }
        }

        [Fact]
        public void Aav_store_reports_the_version_of_its_binaries_and_fails_without_them_or_on_mixed_versions()
        {
            using (var root = new TempFolder())
            {
                // An empty folder yields exactly one message saying no binaries were found.
                Assert.Equal("No AAV binaries could be found.", new AssertValidAavComponentsAvailable(new AavStore(root.Path, true).Components()).Execute().ValidationMessages.Single());

                File.Copy(Path.Combine(Packages.OutputFolder, "AppAcceleratorV.exe"), root.File("AppAcceleratorV.exe"));
                var components = new AavStore(root.Path, true).Components();
                Assert.Equal("1.0.0.0", components.Version());
                Assert.True(new AssertValidAavComponentsAvailable(components).Execute().IsValid);

                // Copying a library with another file version under a launcher's name mixes two
                // versions in the folder.
                File.Copy(Path.Combine(Packages.OutputFolder, "xunit.core.dll"), root.File("AavLauncher64.exe"));
                Assert.Equal("AAV components must all have the same version.", new AssertValidAavComponentsAvailable(new AavStore(root.Path, true).Components()).Execute().ValidationMessages.Single());
                // With the second constructor argument false, the same mixed folder passes
                // validation.
                Assert.True(new AssertValidAavComponentsAvailable(new AavStore(root.Path, false).Components()).Execute().IsValid);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Refresh_token_exchange_posts_to_the_licensing_url_and_hands_back_the_refusal()
        {
            // The listener refuses every request with 403 and echoes back the Accept header it
            // received, so the test can see the media type that was sent.
            using (var licensing = new Listener((request, body) => (403, "refused: " + request.Headers["Accept"])))
            {
                var response = new PackageAuthorisationApi(licensing.BaseUrl + "/licensing").DeployAuthorisationResponse("refresh-token", "{\"DeployType\":\"User\"}");

                // A refusal is handed back as a response with its status code, not thrown.
                Assert.Equal(403, (int)response.StatusCode);
                Assert.Equal("refused: application/taltalio.licensing.v1+json", await response.Content.ReadAsStringAsync());
                // The recorded request shows a POST to the licensing URL plus
                // "/AuthoriseDeployment", with the refresh token sent as the bearer credential and
                // the JSON body passed through unchanged.
                Assert.Equal("POST /licensing/AuthoriseDeployment bearer refresh-token {\"DeployType\":\"User\"}", licensing.Requests.Single());
            }
        }

        /// <summary>
        /// This service meets every rule and serves as the base for the rows below. Its Path quotes
        /// the executable under %DefaultDir% and is followed by an argument.
        /// </summary>
        private const string ValidService = "<Name>svc</Name><DisplayName>Sample service</DisplayName><Path>\"%DefaultDir%\\svc.exe\" -run</Path>" +
                                            "<StartupType>auto</StartupType><Username>LocalSystem</Username>";

        /// <summary>
        /// Each row gives the inside of a Service element and a fragment of the expected message;
        /// an empty service stands for ValidService, and an empty fault means the file must pass.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("<Name>svc</Name><StartupType>auto</StartupType><Username>LocalSystem</Username>", "missing the required elements: Path")]
        [InlineData(ValidService + "</Service><Service>" + ValidService, "'svc' is used by more than one service")]
        [InlineData("<Name>svc</Name><Path>svc.exe</Path><StartupType>auto</StartupType><Username>DOMAIN\\someone</Username>", "runs as 'DOMAIN\\someone'")]
        [InlineData("<Name>svc</Name><Path>svc.exe</Path><StartupType>auto</StartupType><Username>NT SERVICE\\other</Username>", "which must be NT SERVICE\\svc")]
        [InlineData("<Name>svc</Name><Path>svc.exe</Path><StartupType>sometimes</StartupType><Username>LocalSystem</Username>", "has the startup type 'sometimes'")]
        [InlineData("<Name>svc</Name><Path>svc.exe</Path><StartupType>disabled</StartupType><StartOnDeploy>true</StartOnDeploy><Username>LocalSystem</Username>", "can not be started on deploy")]
        [InlineData(ValidService + "<Recovery><Actions><Action Type=\"run\" Delay=\"1000\" /></Actions></Recovery>", "has a run recovery action but no recovery command")]
        [InlineData(ValidService + "<ServiceIsolation>partial</ServiceIsolation>", "has the service isolation 'partial'")]
        [InlineData(ValidService + "<RequiredPrivileges><Privilege>ChangeNotify</Privilege></RequiredPrivileges>", "requires 'ChangeNotify'")]
        [InlineData(ValidService + "<UserPrivileges><Privilege>LogonAsService</Privilege></UserPrivileges>", "grants its account 'LogonAsService'")]
        public void Services_file_is_read_into_services_and_each_rule_rejects_its_fault(string service, string fault)
        {
            using (var package = new TempFolder())
            {
                // The third row closes and reopens a Service element inside its text, producing
                // two services with the same name.
                File.WriteAllText(package.File(ServicesFile.Name), $"<Services><Service>{(service == "" ? ValidService : service)}</Service></Services>");
                var file = new ServicesFile(package.File(ServicesFile.Name));

                var result = file.Validate();

                if (fault == "")
                {
                    Assert.True(result.IsValid, string.Join(", ", result.ValidationMessages));
                    var parsed = file.Services().Single();
                    Assert.Equal("svc", parsed.Name);
                    // With %DefaultDir% expanded to C:\Pkg, the quoted executable matches
                    // C:\Pkg\svc.exe even though the configured Path carries the "-run" argument.
                    Assert.True(parsed.IsProcess(@"C:\Pkg\svc.exe", DeployContextVariables.Default(@"C:\Pkg").Build()));
                }
                else
                {
                    Assert.Contains(result.ValidationMessages, m => m.Contains(fault));
                    // Every service fault carries -22, the same code Errors.Map gives
                    // InvalidServiceException.
                    Assert.Equal(-22, result.ErrorCodes.First());
                }
            }
        }

        [Fact]
        public void Shortcuts_are_read_and_ordered_so_the_scope_s_own_shortcuts_come_last()
        {
            using (var package = new TempFolder())
            {
                File.WriteAllText(package.File("Shortcuts.xml"), "<Shortcuts>" +
                    "<Shortcut><Name>Machine</Name><Location>%CommonPrograms%\\Vendor</Location><Target>%DefaultDir%\\app.exe</Target></Shortcut>" +
                    "<Shortcut><Name>User</Name><Location>%Programs%\\Vendor</Location><Target>%DefaultDir%\\app.exe</Target></Shortcut></Shortcuts>");
                var shortcuts = new ShortcutsFile(package.File("Shortcuts.xml")).Shortcuts();

                // Each scope moves its own shortcuts to the end. The machine scope puts the
                // %Programs% shortcut first and its %CommonPrograms% one last, while the user
                // scope keeps the file's order because its own shortcut is already last.
                Assert.Equal(new[] { "User", "Machine" }, DeploymentScope.Machine.Translate(shortcuts).Select(s => Path.GetFileNameWithoutExtension(s.ToString())));
                Assert.Equal(new[] { "Machine", "User" }, DeploymentScope.User.Translate(shortcuts).Select(s => Path.GetFileNameWithoutExtension(s.ToString())));

                File.WriteAllText(package.File("Shortcuts.xml"), "<Shortcuts><Shortcut>");
                // Malformed XML gives -10, and a file that does not exist gives -4.
                Assert.Equal(-10, new ShortcutsFile(package.File("Shortcuts.xml")).Validate().ErrorCodes.Single());
                Assert.Equal(-4, new ShortcutsFile(package.File("None.xml")).Validate().ErrorCodes.Single());
            }
        }

        [Fact]
        public void Programs_of_a_run_condition_and_Always_are_started_in_order_and_waited_for()
        {
            using (var package = new TempFolder())
            {
                // Each program runs /bin/sh -c with the package folder as its working directory
                // and appends its word to ran.txt there, so the file records the order in which
                // the programs ran.
                string Program(string condition, int order, string command, int timeout = 30000) =>
                    $"<Program Order=\"{order}\"><RunCondition>{condition}</RunCondition><Path>/bin/sh</Path><Args>-c \"{command}\"</Args>" +
                    $"<WorkingDirectory>{package.Path}</WorkingDirectory><ProcessWindowStyle>Hidden</ProcessWindowStyle><WaitCondition Timeout=\"{timeout}\" /></Program>";
                File.WriteAllText(package.File("Programs.xml"), "<Programs>" + Program("Launch", 2, "echo launch >> ran.txt") +
                    Program("Always", 1, "echo always >> ran.txt") + Program("Other", 0, "echo other >> ran.txt") + "</Programs>");

                // ProgramsToRun for "Launch" keeps the Launch and Always programs and drops Other,
                // even though Other has the lowest Order.
                foreach (var program in new ProgramsFile(package.File("Programs.xml")).Programs().ProgramsToRun(new[] { "Launch" }))
                {
                    program.Run(DeployContextVariables.Default(package.Path).Build());
                }

                // Always has Order 1 and Launch has Order 2, so Always runs first. Each program is
                // waited for, so both lines are in the file by the time it is read.
                Assert.Equal(new[] { "always", "launch" }, File.ReadAllLines(package.File("ran.txt")));

                File.WriteAllText(package.File("Programs.xml"), "<Programs>" + Program("Launch", 0, "sleep 5", timeout: 200) + "</Programs>");
                // A 200 timeout against "sleep 5" makes the wait fail. The timeout arrives as a
                // RunProgramException wrapping a RunProgramTimeoutException, and Errors.Map gives
                // it -14.
                var timedOut = Assert.Throws<RunProgramException>(() => new ProgramsFile(package.File("Programs.xml")).Programs().Single().Run(DeployContextVariables.Default(package.Path).Build()));
                Assert.IsType<RunProgramTimeoutException>(timedOut.InnerException);
                Assert.Equal(-14, Errors.Map(timedOut));
            }
        }

        [Fact]
        public void App_registry_is_written_the_first_time_again_after_the_file_changes_and_otherwise_left_alone()
        {
            using (var package = new TempFolder())
            {
                var id = "registry-" + Guid.NewGuid().ToString("N");
                // %RootHive% and %GUID% in the key name expand from the expander built below, with
                // its package id and user root hive.
                File.WriteAllText(package.File("AppRegistry.xml"), "<RegistryOperations><Write><KeyName>%RootHive%\\Software\\Fennetia\\AppAccelerator\\%GUID%\\HKCU\\Software\\App</KeyName>" +
                    "<ValueName>Setting</ValueName><Value ValueType=\"String\">On</Value></Write></RegistryOperations>");
                File.SetLastWriteTimeUtc(package.File("AppRegistry.xml"), DateTime.UtcNow.AddMinutes(-1));
                var file = new AppRegistryFile(package.File("AppRegistry.xml"));
                var appRegistry = new AppRegistry(AppRegistry.RootKey, file);
                var expander = DeployContextVariables.Default(package.Path).WithPackageId(id).WithRootHive(RootHive.User).Build();
                // This is the key the write entry resolves to once the variables are expanded.
                var setting = Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{id}\HKCU\Software\App");
                try
                {
                    appRegistry.Run(expander);
                    Assert.Equal("On", setting.Read("Setting").Object);

                    setting.Delete();
                    appRegistry.Run(expander);
                    // The file is unchanged since the first run, so this run writes nothing and
                    // the deleted key stays absent.
                    Assert.False(setting.Exists());

                    file.UpdateLastModifiedDate();
                    // Once the file's modified date has been updated, the next Run writes the
                    // value again.
                    appRegistry.Run(expander);
                    Assert.Equal("On", setting.Read("Setting").Object);

                    // c.xml, which b.xml includes again, is written once, so b.xml's later value stands.
                    string Operations(string value, string includes) => "<RegistryOperations><Write><KeyName>%RootHive%\\Software\\Fennetia\\AppAccelerator\\%GUID%\\HKCU\\Software\\App</KeyName>" +
                        $"<ValueName>Setting</ValueName><Value ValueType=\"String\">{value}</Value></Write><Includes>{includes}</Includes></RegistryOperations>";
                    File.WriteAllText(package.File("AppRegistry.xml"), Operations("Root", "<Include>c.xml</Include><Include>b.xml</Include>"));
                    File.WriteAllText(package.File("b.xml"), Operations("B", "<Include>c.xml</Include>"));
                    File.WriteAllText(package.File("c.xml"), Operations("C", ""));
                    // Root includes c.xml and then b.xml, and b.xml includes c.xml again.
                    file.Write(expander);
                    Assert.Equal("B", setting.Read("Setting").Object);

                    var nil = new Fennetia.Container.Core.Registry.SerializationObjects.RegistryValue(null, RegistryValueKind.String);
                    Assert.Null(nil.Clone().Value);
                    nil.Clone().XmlCompatibleValue = "changed";
                    // A clone keeps the null value, and setting XmlCompatibleValue on the clone
                    // leaves the original unchanged; the original reads its null as an empty
                    // string.
                    Assert.Equal(string.Empty, nil.XmlCompatibleValue);
                    // Key.Create writes the hive name in upper case and leaves the rest of the
                    // path as given.
                    Assert.Equal(@"HKEY_USERS\S-1-5-18", Key.Create(@"hkey_users\S-1-5-18").ToString());
                }
                finally
                {
                    // Deleting the whole package key clears everything written under it.
                    Key.Create($@"HKEY_CURRENT_USER\Software\Fennetia\AppAccelerator\{id}").Delete();
                }
            }
        }

        [Fact]
        public void Deployment_script_splits_its_programs_by_stage_and_an_invalid_one_has_code_minus_23()
        {
            using (var package = new TempFolder())
            {
                // A program marked PreInstall="true" belongs to the pre-install stage, and one
                // with no stage attribute falls into post-install.
                string Program(string stage, string path) => $"<Program {stage}><RunCondition>Script</RunCondition><Path>{path}</Path></Program>";
                File.WriteAllText(package.File("DeploymentScript.xml"), "<Deployment><Install><Programs>" +
                    Program("PreInstall=\"true\"", "pre.exe") + Program("", "post.exe") + "</Programs></Install></Deployment>");
                var script = new DeploymentScriptFile(package.File("DeploymentScript.xml")).DeploymentScript();
                var pre = new Fennetia.Container.Core.DeploymentScript.Program("Script", "pre.exe", null, null, System.Diagnostics.ProcessWindowStyle.Normal);

                // Programs compare by value, so a hand-built one with no arguments, no working
                // directory and a Normal window style equals the parsed pre.exe.
                Assert.Equal(new[] { pre }, script.PreInstallationPrograms);
                Assert.Single(script.PostInstallationPrograms);
                Assert.Empty(script.PreUninstallationPrograms);
                // "/bin/sh -c true" exits with 0, so this Run must return without throwing.
                new Fennetia.Container.Core.DeploymentScript.Program("Script", "/bin/sh", "-c true", package.Path, System.Diagnostics.ProcessWindowStyle.Hidden).Run(DeployContextVariables.Default(package.Path).Build());

                File.WriteAllText(package.File("DeploymentScript.xml"), "<Deployment><Install>");
                // A truncated script file fails validation with code -23.
                Assert.Equal(-23, new DeploymentScriptFile(package.File("DeploymentScript.xml")).Validate().ErrorCodes.Single());
            }
        }

        [Fact]
        public void File_associations_become_registry_write_entries()
        {
            using (var package = new TempFolder())
            {
                File.WriteAllText(package.File("FileAssociations.xml"), "<RegistryOperations><Write><KeyName>HKLM\\Software\\Classes\\.sample</KeyName>" +
                    "<ValueName></ValueName><Value ValueType=\"String\">Sample.Document</Value></Write></RegistryOperations>");

                var entry = new Fennetia.Container.Core.FileAssociations.FileAssociationsFile(package.File("FileAssociations.xml")).FileAssociationsKeys().Single();

                Assert.Equal(@"HKLM\Software\Classes\.sample", entry.Key);
                Assert.Equal("Sample.Document", entry.StringValue);
                // The key keeps its short HKLM form as written, its empty value name stands for
                // the key's default value, and it counts as a machine entry.
                Assert.True(entry.IsMachineEntry);
                // A missing associations file gives no entries rather than an error.
                Assert.Empty(new Fennetia.Container.Core.FileAssociations.FileAssociationsFile(package.File("None.xml")).FileAssociationsKeys());
            }
        }

        [Fact]
        public void Com_plus_apps_of_the_deployment_file_are_checked_before_deploy()
        {
            using (var package = new TempFolder())
            {
                File.WriteAllText(package.File(ComDeploymentFile.Name), "<COM><COMPlusApps><COMPlusApp><Id>{6C2B1B6A-7D1E-4E3A-9A55-1F7C2A0C9E11}</Id><Name>Orders</Name>" +
                    "<Properties><Property Name=\"ApplicationProxy\"><Value Type=\"Boolean\">false</Value></Property>" +
                    "<Property Name=\"Activation\"><Value Type=\"Integer\">1</Value></Property>" +
                    "<Property Name=\"Identity\"><Value Type=\"String\">Administrator</Value></Property></Properties>" +
                    "</COMPlusApp></COMPlusApps></COM>");

                var result = new ComDeploymentFile(package.File(ComDeploymentFile.Name)).Validate(DeployContextVariables.Default(package.Path).Build());

                Assert.StartsWith("COM+ application Orders can't be deployed with Administrator.", result.ValidationMessages.Single());
                // A COM+ application running as Administrator is refused with code -20.
                Assert.Equal(-20, result.ErrorCodes.Single());
            }
        }

        [Fact]
        public void Com_command_line_with_a_quoted_executable_in_a_folder_with_spaces_is_virtualized_once_quoted()
        {
            using (var package = new TempFolder())
            {
                Directory.CreateDirectory(package.File("Server Folder"));
                var server = package.File("Server Folder/server.exe");
                File.Copy(Path.Combine(Packages.OutputFolder, "Fennetia.Package.Management.exe"), server);
                var command = new CommandLine($"\"{server}\" -Embedding");
                var aav = package.File("aav");

                Assert.Equal(server, command.Executable);
                // Executable drops the quotes around the path, spaces and all, and Args is the
                // rest of the command.
                Assert.Equal("-Embedding", command.Args());
                // Virtualizing puts AavLauncher32.exe from the aav folder in front, quoted, then
                // /ContainerRun, then the server path quoted once, not twice.
                Assert.Equal($"\"{Path.Combine(aav, "AavLauncher32.exe")}\" /ContainerRun \"{server}\" -Embedding", command.Virtualize(DeployContextVariables.Default(package.Path).Build(), aav).Command);
                // Commands that differ only in letter case give the same hash code.
                Assert.Equal(command.GetHashCode(), new CommandLine(command.Command.ToUpperInvariant()).GetHashCode());
            }
        }

        [Fact]
        public void Com_plus_64_bit_app_fails_only_when_all_its_class_registrations_are_wow()
        {
            using (var package = new TempFolder())
            {
                var expander = DeployContextVariables.Default(package.Path).Build();
                var app = new ComPlusApp(Guid.NewGuid(), "Orders");
                // One registration is a plain one and one is a WoW registration, both in
                // HKEY_LOCAL_MACHINE.
                var registrations = new[] { ClassRegistration.NonWow(Guid.NewGuid(), RegistryHive.LocalMachine), ClassRegistration.Wow(Guid.NewGuid(), RegistryHive.LocalMachine) };
                foreach (var registration in registrations)
                {
                    var dll = package.File(registration.Clsid + ".dll");
                    var component = new ComPlusComponent(registration.Clsid, "component");
                    component.Properties["DLL"] = dll;
                    // Each component is marked 64-bit and not yet installed, with its DLL named
                    // after its CLSID.
                    component.Properties["Bitness"] = ComPlusComponent.X64Bitness;
                    component.Properties["IsInstalled"] = false;
                    app.Add(component);
                    // WoW registrations are written under Wow6432Node, and the others under
                    // Software\Classes.
                    var classes = registration.IsWow ? @"Software\Classes\Wow6432Node" : @"Software\Classes";
                    registration.Add(new ComKey($@"HKEY_LOCAL_MACHINE\{classes}\CLSID\{{{registration.Clsid}}}\InprocServer32",
                        new[] { new Fennetia.Container.Core.Com.RegistryValue("", RegistryValueKind.String, dll) }));
                }

                Assert.True(new ComPlusDeployment(new[] { app }, registrations, new ComTypeLibKey[0], new ComInterfaceKey[0]).Validate(expander).IsValid);
                // Skip(1) drops the non-WoW registration, leaving only WoW keys for the 64-bit
                // app, which is the single case that fails.
                Assert.Equal("Only WoW COM registry keys are provided for 64 bit COMPlusApp Orders",
                    new ComPlusDeployment(new[] { app }, registrations.Skip(1), new ComTypeLibKey[0], new ComInterfaceKey[0]).Validate(expander).ValidationMessages.Single());
                // WowVisitor inserts Wow6432Node directly after Software\Classes.
                Assert.Equal(@"HKEY_LOCAL_MACHINE\Software\Classes\Wow6432Node\.txt",
                    new ComKey(@"HKEY_LOCAL_MACHINE\Software\Classes\.txt", new Fennetia.Container.Core.Com.RegistryValue[0]).Transform(new Fennetia.Container.Core.Com.Visitors.WowVisitor()).ToString());
            }
        }

        [Fact]
        public void Running_processes_count_as_launched_in_the_deploy_folder_only_below_it()
        {
            Assert.True(new Fennetia.Container.Core.Processes.RunningProcess(1, "/tmp/deployed/app/bin/app.exe").IsLaunchedIn("/tmp/deployed/app/"));
            // "/tmp/deployed/app" is a plain string prefix of "/tmp/deployed/app2/app.exe", yet
            // this process does not count as launched there.
            Assert.False(new Fennetia.Container.Core.Processes.RunningProcess(1, "/tmp/deployed/app2/app.exe").IsLaunchedIn("/tmp/deployed/app"));
        }

        [Fact]
        public void Service_configuration_fails_when_sc_exe_fails()
        {
            using (var bin = new TempFolder())
            {
                // The fake sc.exe exits with 1 only when its first argument is "privs" and with 0
                // otherwise.
                File.WriteAllText(bin.File("sc.exe"), "#!/bin/sh\n[ \"$1\" = privs ] && exit 1\nexit 0\n");
                System.Diagnostics.Process.Start("chmod", "+x " + bin.File("sc.exe")).WaitForExit();
                var path = Environment.GetEnvironmentVariable("PATH");
                // Putting the fake first on PATH makes it the sc.exe that is found.
                Environment.SetEnvironmentVariable("PATH", bin.Path + Path.PathSeparator + path);
                try
                {
                    // The description call exits with 0, so it must not throw.
                    ScExe.Description("svc", "Sample service");
                    // The privileges call makes the fake exit with 1, which comes back as an
                    // InvalidServiceException wrapping an InvalidOperationException.
                    Assert.IsType<InvalidOperationException>(Assert.Throws<InvalidServiceException>(() => ScExe.RequiredPrivileges("svc", new[] { "SeUnknownPrivilege" })).InnerException);
                }
                finally
                {
                    // PATH is process-wide, so it is restored even when an assertion fails.
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
