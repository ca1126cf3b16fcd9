/*
 * Entry point that checks for a config file, sets up log4net, lets both workflows register flags,
 * parses the arguments and runs each workflow. Unknown options print help, and exceptions become
 * exit codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Fennetia.Container.Core;
using Fclp;
using log4net;

namespace Fennetia.Package.Management
{
	public class Program
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(Program));
		private static readonly List<ILicensingWorkflow> Workflows = new List<ILicensingWorkflow>
		{
			LicensingWorkflowBuilder.LicensingManagementWorkflow(PackageDirectory.DefaultLocation),
			LicensingWorkflowBuilder.LicensingVerificationWorkflow(PackageDirectory.DefaultLocation),
		};

		public static int Main(string[] args)
		{
			// Logging is configured from this file, so without it the process exits with its own
			// code before anything is logged.
			if (!File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
			{
				return Errors.MissingConfigFileErrorCode;
			}

			log4net.Config.XmlConfigurator.Configure();

			try
			{
				var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
				Log.Info($"Package management running with version {version}");

				var commandLineParser = new FluentCommandLineParser
				{
					IsCaseSensitive = false
				};

				Workflows.ForEach(workflow => workflow.Register(commandLineParser));

				commandLineParser.SetupHelp("?", "help").Callback(text => Console.WriteLine(text));
				var result = commandLineParser.Parse(args);

				// Unrecognised options print help and still exit with 0, without running any
				// workflow.
				if (result.AdditionalOptionsFound.Any())
				{
					commandLineParser.HelpOption.ShowHelp(commandLineParser.Options);
					return 0;
				}

				Workflows.ForEach(workflow => workflow.Execute());

				return 0;
			}
			catch (Exception ex)
			{
				Log.Error("Failed: ", ex);
				// If Errors.Map returns -1 and Environment.ExitCode is nonzero, that exit code is
				// kept instead. For example, -1 with ExitCode 3 returns 3, while -1 with ExitCode
				// 0 returns -1.
				var returnCode = Errors.Map(ex) == -1 && Environment.ExitCode != 0 ? Environment.ExitCode : Errors.Map(ex);
				Log.Error($"Exiting with code: {returnCode}");
				return returnCode;
			}
			finally
			{
				// Allows up to 2000 ms for buffered log output to be written before the process
				// exits.
				LogManager.Flush(2000);
			}
		}
	}
}
