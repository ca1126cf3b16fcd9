/*
 * Supplies the shared fixtures for the workflow and tool tests. A test typically creates a
 * TempFolder, writes chmetadata.json pointing at a Listener's BaseUrl, then either runs the
 * workflow with a ScriptedUser or starts the built tool through RunTool. Afterwards it reads the
 * folder's files and the Listener's recorded requests. TestCertificate writes PKCS#12 files that
 * the certificate tests pass to the -c option.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Fennetia.Container.Core;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fennetia.Tests
{
    /// <summary>
    /// A package folder of its own under the temp folder, removed when the test ends.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // Each folder sits under temp/fennetia-tests with a 32-hex-digit name from the GUID's
            // N format; CreateDirectory also makes the shared parent on first use.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fennetia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // Only IOException is swallowed, so a folder still in use is left behind while other
            // errors still fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class Packages
    {
        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a path whose folder holds the test
        /// assembly and the built tool that RunTool copies.
        /// </summary>
        public static string OutputFolder => System.IO.Path.GetDirectoryName(new Uri(typeof(Packages).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// The id and base URL go into the JSON unescaped, so they must not hold quotes or
        /// backslashes; with a base URL B, AuthUrl becomes B/oauth/token and the other two URLs end
        /// in /licensing and /usage.
        /// </summary>
        public static void WriteMetadata(string folder, string packageId, bool licensingEnabled = false, string baseUrl = "http://127.0.0.1:9")
        {
            File.WriteAllText(System.IO.Path.Combine(folder, "chmetadata.json"),
                $"{{\"PackageId\":\"{packageId}\",\"LicensingEnabled\":{licensingEnabled.ToString().ToLower()}," +
                $"\"AuthUrl\":\"{baseUrl}/oauth/token\",\"LicensingUrl\":\"{baseUrl}/licensing\",\"UsageReportingRootUrl\":\"{baseUrl}/usage\"}}");
        }

        /// <summary>
        /// Copies the example's sample package, with its own package id.
        /// </summary>
        public static string Sample(string folder, string packageId, bool licensingEnabled = false)
        {
            var sample = System.IO.Path.Combine(OutputFolder, "..", "..", "..", "..", "..", "examples", "sample-package");
            // Only top-level files are copied, and File.Copy without overwrite throws if the
            // folder already holds one of them.
            foreach (var file in Directory.GetFiles(sample))
            {
                File.Copy(file, System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)));
            }
            // Written after the copy, so it replaces any chmetadata.json from the sample.
            WriteMetadata(folder, packageId, licensingEnabled);
            return folder;
        }

        /// <summary>
        /// Copies the built tool into the folder, unless it is there already, and runs it there, as
        /// its README says.
        /// </summary>
        public static (int ExitCode, string Output) RunTool(string packageFolder, params string[] args)
        {
            var testOnly = new[] { "Fennetia.Tests", "Fennetia.Container.Example", "AppAcceleratorV", "xunit", "testhost", "Microsoft." };
            // Once the exe is in the folder nothing is copied again, so a test can delete a copied
            // file and have it stay deleted on the next run.
            var copied = File.Exists(System.IO.Path.Combine(packageFolder, "Fennetia.Package.Management.exe"));
            foreach (var file in Directory.GetFiles(OutputFolder).Where(f => !copied && !testOnly.Any(System.IO.Path.GetFileName(f).StartsWith)))
            {
                File.Copy(file, System.IO.Path.Combine(packageFolder, System.IO.Path.GetFileName(file)), true);
            }

            // Each argument is wrapped in double quotes so a path with spaces reaches the tool as
            // one argument.
            var start = new ProcessStartInfo("mono", "Fennetia.Package.Management.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = packageFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard output is drained asynchronously while standard error is read to its
                // end, so neither pipe can fill and stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The cast reads the low byte as signed: a tool exit of -15 arrives as 241 and
                // comes back as -15, and 231 comes back as -25; output is stdout followed by
                // stderr.
                return ((sbyte)process.ExitCode, output.Result + error);
            }
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with the handler's status and body and
    /// records what it was sent.
    /// </summary>
    public sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string, (int, string)> _handler;

        public Listener(Func<HttpListenerRequest, string, (int, string)> handler)
        {
            _handler = handler;
            // Random.Next's upper bound is exclusive, so the port falls in 20000 to 39999; a port
            // already taken makes Start throw.
            var port = new Random().Next(20000, 40000);
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        public List<string> Requests { get; } = new List<string>();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Close makes GetContext throw, which ends the serving thread.
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (Requests)
                {
                    // With no Authorization header and an empty body, a GET to /usage/Ping is
                    // recorded as just GET /usage/Ping once the trailing spaces are trimmed.
                    Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]} {body}".Trim());
                }
                var (status, text) = _handler(context.Request, body);
                var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Answers the tool's prompts from a script, in order.
    /// </summary>
    public class ScriptedUser : IUserInteractionService
    {
        private readonly Queue<string> _answers;

        public ScriptedUser(params string[] answers)
        {
            _answers = new Queue<string>(answers);
        }

        public List<string> Shown { get; } = new List<string>();

        /// <summary>
        /// Every read, hidden or with suggestions, takes the next answer and ignores any hints; a
        /// script that runs out makes Dequeue throw InvalidOperationException.
        /// </summary>
        public string ReadLine() => _answers.Dequeue();
        public string ReadLineWithHiddenFeedback() => _answers.Dequeue();
        public string ReadLineWithSuggestions<T>(List<T> hintSource) => _answers.Dequeue();
        /// <summary>
        /// Prompts and messages alike are collected in Shown, in the order written.
        /// </summary>
        public void Write(string message) => Shown.Add(message);
        public void WriteLine(string message) => Shown.Add(message);
    }

    public static class TestCertificate
    {
        /// <summary>
        /// A self-signed signing certificate whose issuer and subject are the same name.
        /// </summary>
        public static string Create(string path, string password, string distinguishedName = "CN=customer-1, OU=fennetia-container, O=fennetia.com", int validDays = 30)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            var keys = keyGenerator.GenerateKeyPair();
            var name = new X509Name(distinguishedName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // NotBefore lies at least one day back and one day before NotAfter: for 30 days it is
            // now minus one day, and for -1 it is now minus two days.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(Math.Min(-1, validDays - 1)));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(validDays));
            generator.SetPublicKey(keys.Public);
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            // The key is stored under alias signing with a one-certificate chain, and the file is
            // protected by the given password.
            store.SetKeyEntry("signing", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = File.Create(path))
            {
                store.Save(stream, password.ToCharArray(), random);
            }
            return path;
        }
    }
}
