/*
 * Runs one verb of the container library from the command line. It loads the package folder, has
 * every component configure itself and register its command-line options, then builds one or two
 * Workflow objects. The deployment target registers its steps on them first, then each component
 * does, and the workflows run. Deploy creates a dedicated target for the current user in the given
 * folder, while run, update and uninstall load the scope and target recorded for the package's id.
 * Success returns 0, and any exception is logged and turned into a negative exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Fclp;
using Fennetia.Container.Core;
using Fennetia.Container.Core.ContainerVariables;
using log4net;

namespace Fennetia.Container.Example
{
    /// <summary>
    /// Does the caller's part for the container library: deploys, runs, updates or uninstalls a
    /// package for the current user.
    ///
    ///   deploy    &lt;package folder&gt; &lt;deploy folder&gt; [-o &lt;usage folder&gt;] [-k &lt;usage token file&gt;]
    ///   run       &lt;package folder&gt; &lt;run condition&gt;...
    ///   update    &lt;package folder&gt; [-o &lt;usage folder&gt;]
    ///   uninstall &lt;package folder&gt;
    /// </summary>
    public static class Program
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            // Positional words are those before the first word starting with a dash. For "deploy
            // pkg out -o usage" they are deploy, pkg and out, and everything from "-o" on is left
            // as options.
            var positional = args.TakeWhile(a => !a.StartsWith("-")).ToArray();
            // Every verb needs a package folder, and deploy also needs its deploy folder; run with
            // no conditions still passes this check.
            if (positional.Length < 2 || (positional[0] == "deploy" && positional.Length < 3))
            {
                Console.Error.WriteLine("Usage: deploy <package folder> <deploy folder> [-o <usage folder>] [-k <usage token file>]");
                Console.Error.WriteLine("       run <package folder> <run condition>... | update <package folder> [-o <usage folder>] | uninstall <package folder>");
                return -1;
            }

            try
            {
                // Options are all the words from the first dash-word on, so a plain word placed
                // after an option is never a verb argument but goes to the parser.
                Run(positional[0], positional[1], positional.Skip(2).ToArray(), args.Skip(positional.Length).ToArray());
                return 0;
            }
            catch (Exception ex)
            {
                // Workflow handlers are invoked dynamically, so their exceptions arrive wrapped.
                var error = (ex as TargetInvocationException)?.InnerException ?? ex;
                Log.Error("Failed: ", error);
                var code = Errors.Map(error);
                // Errors.Map gives -1 for failures without a code of their own, such as
                // DeploymentValidationException. In that case a code already stored in
                // Environment.ExitCode is returned instead; Run stores one below for a failed
                // configure, and a failed workflow validation stores one too.
                return code == -1 && Environment.ExitCode != 0 ? Environment.ExitCode : code;
            }
        }

        private static void Run(string verb, string packageFolder, string[] verbArguments, string[] options)
        {
            var packageDirectory = new PackageDirectory(Path.GetFullPath(packageFolder));
            var components = packageDirectory.Components.ToList();
            // Every component is configured even after one fails, and Add folds each result into
            // one, so all messages and codes are reported together.
            var configured = components.Aggregate(ValidationResult.Success, (result, c) => result.Add(c.Configure(packageDirectory)));
            if (!configured.IsValid)
            {
                // Keeps the first error code for Main to return, or -1 when the failed results
                // carry none.
                Environment.ExitCode = configured.ErrorCodes.DefaultIfEmpty(-1).First();
                throw new InvalidOperationException(string.Join(Environment.NewLine, configured.ValidationMessages));
            }

            // Components must add their options before Parse runs, because Parse fires only the
            // callbacks of options already set up; names then match regardless of case.
            var commandLineParser = new FluentCommandLineParser { IsCaseSensitive = false };
            components.ForEach(c => c.Register(commandLineParser));
            commandLineParser.Parse(options);

            var id = packageDirectory.Id;
            if (verb == "deploy")
            {
                // The deploy folder is the third positional word, made absolute like the package
                // folder.
                var target = DeploymentScope.User.DedicatedDeploymentTarget(Path.GetFullPath(verbArguments[0]), id);
                var deploy = new Workflow(target);
                // The target registers its own steps on the workflow before any component
                // registers steps.
                target.RegisterDeploy(deploy);
                components.ForEach(c => c.RegisterDeploy(deploy, packageDirectory, target));
                deploy.Run();
                return;
            }

            // The other verbs act on an existing deployment, so the scope recorded for the id
            // decides which target is loaded.
            var scope = DeploymentScope.Load(id);
            var deployed = scope.LoadDeploymentTarget(id);
            switch (verb)
            {
                case "run":
                    // Programs started by run see the deploy folder, the package id and the
                    // target's root hive, merged with variables taken from the process
                    // environment.
                    var runExpander = RunContextVariables.Default(scope.GetDeployDir(id), id, null)
                        .WithRootHive(deployed.RootHive().AsString()).Build()
                        .Merge(EnvironmentContextVariables.Create());
                    var run = new Workflow(deployed);
                    deployed.RegisterRun(run);
                    components.ForEach(c => c.RegisterRun(run, verbArguments, runExpander, deployed));
                    run.Run();
                    break;
                case "update":
                    var uninstallOld = new Workflow(deployed);
                    var deployNew = new Workflow(deployed);
                    deployed.RegisterUpdate(uninstallOld, deployNew);
                    components.ForEach(c => c.RegisterUpdate(uninstallOld, deployNew, packageDirectory, deployed));
                    // The old deployment is uninstalled before the new one is deployed; if the
                    // uninstall throws, the deploy never runs.
                    uninstallOld.Run();
                    deployNew.Run();
                    break;
                case "uninstall":
                    var uninstall = new Workflow(deployed);
                    deployed.RegisterUninstall(uninstall);
                    components.ForEach(c => c.RegisterUninstall(uninstall, deployed));
                    uninstall.Run();
                    break;
                default:
                    throw new ArgumentException($"Unknown verb '{verb}': use deploy, run, update or uninstall.");
            }
        }
    }
}
