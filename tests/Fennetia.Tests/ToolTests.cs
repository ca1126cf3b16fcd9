/*
 * Starts the built tool as a separate mono process in a temporary package folder and checks its
 * exit codes, its output and the requests it sends. RunTool copies the tool in on its first call
 * in a folder and reuses that copy afterwards, and exit codes come back as signed values such as
 * -15. Service URLs in chmetadata.json point at a Listener whose recorded requests the tests
 * compare. One test drives the tool through a pseudo-terminal to type keys as a user would.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Fennetia.Container.Core;
using Fennetia.Container.Core.Licensing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fennetia.Tests
{
    /// <summary>
    /// The package management tool, run as its README says: copied into a package folder and
    /// started there.
    /// </summary>
    public class ToolTests
    {
        [Fact]
        public void Help_and_unknown_options_list_every_option_and_exit_zero()
        {
            using (var package = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, "help-package");
                // Both an explicit help request and an unknown option must print the option list
                // and still exit 0.
                foreach (var args in new[] { new[] { "-?" }, new[] { "--bogus" } })
                {
                    var (exitCode, output) = Packages.RunTool(package.Path, args);

                    Assert.Equal(0, exitCode);
                    foreach (var option in new[] { "--Unlock", "--lock", "--online", "--offline", "--GenerateRegistrationRequest", "--vdi", "--CertificatePath", "--verify" })
                    {
                        Assert.Contains(option, output);
                    }
                }
            }
        }

        [Fact]
        public void Without_its_config_file_the_tool_exits_minus_15()
        {
            using (var package = new TempFolder())
            {
                // The first run copies the tool and its config; since RunTool skips copying once
                // the exe is present, the deleted config stays missing for the second run.
                Packages.RunTool(package.Path, "-?");
                File.Delete(package.File("Fennetia.Package.Management.exe.config"));

                Assert.Equal(-15, Packages.RunTool(package.Path, "-?").ExitCode);
            }
        }

        [Fact]
        public void Verify_pings_both_services_with_get_and_post_and_logs_each_failure()
        {
            // Only the licensing service answers; the usage service refuses every call with 403.
            using (var services = new Listener((request, body) => request.Url.AbsolutePath.StartsWith("/licensing") ? (200, "pong") : (403, "refused")))
            using (var package = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, "verify-package", baseUrl: services.BaseUrl);

                var (exitCode, output) = Packages.RunTool(package.Path, "-v");

                Assert.Equal(0, exitCode);
                // The order is fixed: licensing before usage, GET before POST for each, with no
                // header or body in the recorded lines.
                Assert.Equal(new[] { "GET /licensing/Ping", "POST /licensing/Ping", "GET /usage/Ping", "POST /usage/Ping" }, services.Requests);
                Assert.Contains($"GET request to {services.BaseUrl}/usage failed. Status Code: Forbidden. Error: refused", output);
                Assert.Contains($"POST request to {services.BaseUrl}/usage failed.", output);
                Assert.DoesNotContain("/licensing failed", output);
            }
        }

        [Fact]
        public void Registration_request_holds_id_and_a_hash_that_tokens_do_not_change()
        {
            using (var package = new TempFolder())
            using (var requests = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, "registered-package");

                Assert.Equal(0, Packages.RunTool(package.Path, "-r", requests.Path).ExitCode);
                var request = JObject.Parse(File.ReadAllText(requests.File("registered-package-registration-request.json")));
                // The token file is written after the request, so the comparison next shows that
                // adding a token leaves HashFunc unchanged.
                File.WriteAllText(package.File("deploy-access-registered-package.token"), "a.b.c");

                Assert.Equal("registered-package", (string)request["ContainerId"]);
                Assert.Equal((string)request["ContainerHash"], new PackageDirectory(package.Path).HashFunc());
                // Appending one space to the metadata changes the hash, so chmetadata.json is part
                // of what HashFunc covers.
                File.AppendAllText(package.File("chmetadata.json"), " ");
                Assert.NotEqual((string)request["ContainerHash"], new PackageDirectory(package.Path).HashFunc());
            }
        }

        [Fact]
        public void Registration_request_to_a_missing_folder_fails_with_its_message()
        {
            using (var package = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, "registered-package");
                var missing = package.File("missing");

                var (exitCode, output) = Packages.RunTool(package.Path, "-r", missing);

                Assert.True(exitCode != 0, output);
                Assert.Contains($"{missing} does not exist.", output);
                Assert.False(Directory.Exists(missing));
            }
        }
    
        [Fact]
        public void Lock_online_at_a_terminal_skips_keys_that_type_no_character()
        {
            using (var services = new Listener((request, body) =>
            {
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "POST /oauth/token": return (200, "{\"access_token\":\"signed-in\"}");
                    case "GET /usage/Partners": return (200, "[{\"Id\":\"p1\",\"Name\":\"Partner One\"}]");
                    case "GET /usage/Partners/p1/Customers": return (200, "[{\"Id\":\"c1\",\"Name\":\"Customer One\"}]");
                    // Everything after listing customers is refused, so the run ends after the
                    // registered-containers lookup asserted at the end.
                    default: return (403, "refused");
                }
            }))
            using (var package = new TempFolder())
            {
                Packages.WriteMetadata(package.Path, "terminal-package", baseUrl: services.BaseUrl);
                // A help run copies the tool into the folder before it is started under the
                // terminal.
                Packages.RunTool(package.Path, "-?");
                // script runs the tool inside a pseudo-terminal sized 80 by 24 and discards its
                // typescript to /dev/null, so the tool sees a terminal and reads keys itself.
                var start = new System.Diagnostics.ProcessStartInfo("script", "-qefc \"stty cols 80 rows 24; mono Fennetia.Package.Management.exe -l\" /dev/null")
                {
                    WorkingDirectory = package.Path,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (var terminal = System.Diagnostics.Process.Start(start))
                {
                    var output = new StringBuilder();
                    // Output is read one character at a time on its own thread, because prompts
                    // end without a newline and a line reader would wait.
                    new Thread(() => { int c; while ((c = terminal.StandardOutput.Read()) != -1) lock (output) output.Append((char)c); }) { IsBackground = true }.Start();
                    // Ctrl+B types no character, at the hidden password prompt and at the partner prompt.
                    foreach (var (prompt, keys) in new[] { ("Email: ", "user@example.com\r"), ("Password: ", "pass\u0002word\r"), ("Partner name", "Partner One\u0002\r"), ("Customer name", "Customer One\r") })
                    {
                        // Each prompt is waited for up to 30 seconds, and a timeout fails with
                        // everything printed so far.
                        Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(prompt); }, 30000), output.ToString());
                        Thread.Sleep(500);
                        terminal.StandardInput.Write(keys);
                        terminal.StandardInput.Flush();
                    }
                    terminal.WaitForExit(30000);
                }

                // Sign-in must carry password despite the Ctrl+B typed inside it, and the partner
                // typed with a trailing Ctrl+B must still resolve to p1, as the lookup under p1
                // and c1 shows.
                Assert.Contains(services.Requests, r => r.StartsWith("POST /oauth/token") && r.Contains("\"password\": \"password\""));
                Assert.Contains(services.Requests, r => r.StartsWith("GET /licensing/Partners/p1/Customers/c1/RegisteredContainers"));
            }
        }
    }
}
