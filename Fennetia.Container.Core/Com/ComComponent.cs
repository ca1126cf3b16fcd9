/*
 * Hooks COM and COM+ registration into a package's deploy, update, uninstall and run workflows.
 * Configure finds the COM deployment file and the COM registry keys file in the package directory
 * and keeps them in fields. The Register methods then subscribe handlers to the workflows'
 * validation and execution events. Install-side handlers build deployments from those fields,
 * while removal handlers read the files back from the deployment target. Each handler asks
 * ComDeploymentFactory for a deployment and does nothing when it gets Empty or Disabled. Configure
 * must run before any event fires, because the package-side validators read _packageDirectory.
 */
using Fennetia.Container.Core.Exceptions;
using Fennetia.Container.Core.ProgData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;

namespace Fennetia.Container.Core.Com
{
    /// <summary>
    /// Holds what Configure found and shares it with every handler it later subscribes. Each
    /// Configure call overwrites these fields, so handlers see the most recent configuration.
    /// </summary>
    internal class ComComponent : PackageComponent
    {
        private static readonly ILog Log = LogManager.GetLogger("ComComponent");
        /// <summary>
        /// Parsed forms of the two config files. Each is null when Configure found no such file,
        /// and the factory then returns Empty.
        /// </summary>
        private ComRegistryKeysFile _comRegistryKeysFile;
        private ComDeploymentFile _comDeploymentFile;
        /// <summary>
        /// Package handles for the same files. They are used to copy the files to the target, and
        /// the keys handle also tells whether registry keys exist to be written.
        /// </summary>
        private IPackageFile _comDeploymentPackageFile;
        private IPackageFile _comRegistryKeysPackageFile;
        /// <summary>
        /// Kept for the package-side validators, which expand variables with its VariableExpander
        /// and look up its ProgData sub-files.
        /// </summary>
        private IPackageDirectory _packageDirectory;

        public override ValidationResult Configure(IPackageDirectory packageDirectory)
        {
            _packageDirectory = packageDirectory;

            // Gathers every file with the COM deployment file name at any depth under the package
            // (SearchOption.AllDirectories), tagged DeployConfig. The next line does the same for
            // the registry keys file.
            List<IPackageFile> comDeploymentFiles = packageDirectory.RegisterFiles(ComDeploymentFile.Name, new List<PackageTag> { PackageTag.DeployConfig }, SearchOption.AllDirectories).ToList();
            List<IPackageFile> comRegistryKeysFiles = packageDirectory.RegisterFiles(ComRegistryKeysFile.Name, new List<PackageTag> { PackageTag.DeployConfig }, SearchOption.AllDirectories).ToList();

            // At most one of each file is allowed, so a second copy anywhere in the tree fails the
            // whole component.
            if (comDeploymentFiles.Count > 1 || comRegistryKeysFiles.Count > 1)
            {
                // Only one file type is named in the error. When both lists have duplicates,
                // ComDeployment wins. For example, two deployment files and one keys file gives
                // ComDeployment, while one deployment file and three keys files gives
                // ComRegistryKeys.
                ConfigurationType configurationType = comDeploymentFiles.Count > 1
                    ? ConfigurationType.ComDeployment
                    : ConfigurationType.ComRegistryKeys;

                int errorCode = Errors.InvalidConfigurationFilesErrorCodes[configurationType];
                // The message lists the file names from both lists, one per line, followed by a
                // comma and the error code. The same code also goes into the result.
                return ValidationResult.Failure(
                    string.Format("Too many COM configuration files found:{0},{1}",
                        string.Join(Environment.NewLine,
                            comDeploymentFiles.Concat(comRegistryKeysFiles).Select(pf => pf.FileName())),
                        errorCode),
                    errorCode);
            }

            // From here each list has zero or one entry. If either is empty, whichever file exists
            // is still loaded and the result is success. The factory will yield Empty without the
            // partner file, but DeployFiles still copies the lone file, and a lone keys file can
            // still be written to the registry.
            if (!comDeploymentFiles.Any() || !comRegistryKeysFiles.Any())
            {
                if (comDeploymentFiles.Any())
                {
                    _comDeploymentPackageFile = comDeploymentFiles.Single();
                    _comDeploymentFile = new ComDeploymentFile(_comDeploymentPackageFile.FilePath());
                }

                if (comRegistryKeysFiles.Any())
                {
                    _comRegistryKeysPackageFile = comRegistryKeysFiles.Single();
                    _comRegistryKeysFile = new ComRegistryKeysFile(_comRegistryKeysPackageFile.FilePath());
                }

                return ValidationResult.Success;
            }

            // Both lists now hold exactly one file, so Single cannot throw.
            _comDeploymentPackageFile = comDeploymentFiles.Single();
            _comRegistryKeysPackageFile = comRegistryKeysFiles.Single();

            _comRegistryKeysFile = new ComRegistryKeysFile(_comRegistryKeysPackageFile.FilePath());
            _comDeploymentFile = new ComDeploymentFile(_comDeploymentPackageFile.FilePath());
            return ValidationResult.Success;
        }

        /// <summary>
        /// For a fresh deploy, validation checks the package's own COM config and the COM+
        /// environment. Execution then installs COM servers and COM+ apps, copies the config files
        /// and may write registry keys.
        /// </summary>
        public override ValidationResult RegisterDeploy(Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            // Handlers are added in this order. If the workflow raises a plain multicast event,
            // they also run in this order, so the config files are copied after installation.
            deployWorkflow.OnValidationStarted += ValidateComDeployment;
            deployWorkflow.OnValidationStarted += ValidateComPlusDeployment;
            deployWorkflow.OnValidationStarted += ValidateComPlusEnvironment;

            deployWorkflow.OnExecuteStarted += InstallCom;
            deployWorkflow.OnExecuteStarted += InstallComPlus;
            deployWorkflow.OnExecuteStarted += DeployFiles;
            // Registry keys are written now only when a keys file was found and the target asks
            // for them at deploy. Otherwise RegisterRun writes them when the package runs. The
            // lambda uses this call's target, not the event's.
            deployWorkflow.OnExecuteStarted += (s, e) =>
            {
                if (_comRegistryKeysPackageFile != null && target.ShouldWriteRegistryOnDeploy())
                {
                    WriteRegistry(target, e);
                }
            };

            return ValidationResult.Success;
        }

        /// <summary>
        /// An update takes down what is deployed and then deploys the package. The uninstall
        /// workflow validates both the new package's config and the config read back from the
        /// target, then removes the deployed COM and COM+ entries.
        /// </summary>
        public override ValidationResult RegisterUpdate(Workflow uninstallWorkflow, Workflow deployWorkflow, IPackageDirectory packageDirectory, IDeploymentTarget target)
        {
            uninstallWorkflow.OnValidationStarted += ValidateComDeployment;
            uninstallWorkflow.OnValidationStarted += ValidateComPlusDeployment;
            uninstallWorkflow.OnValidationStarted += ValidateComDeploymentForDeployed;
            uninstallWorkflow.OnValidationStarted += ValidateComPlusDeploymentForDeployed;
            uninstallWorkflow.OnExecuteStarted += UninstallCom;
            uninstallWorkflow.OnExecuteStarted += UninstallComPlus;


            // The deploy half repeats RegisterDeploy's execution steps but validates only the COM+
            // environment, because the package config checks are attached to the uninstall
            // workflow above.
            deployWorkflow.OnValidationStarted += ValidateComPlusEnvironment;
            deployWorkflow.OnExecuteStarted += InstallCom;
            deployWorkflow.OnExecuteStarted += InstallComPlus;
            deployWorkflow.OnExecuteStarted += DeployFiles;
            deployWorkflow.OnExecuteStarted += (s, e) =>
            {
                if (_comRegistryKeysPackageFile != null && target.ShouldWriteRegistryOnDeploy())
                {
                    WriteRegistry(target, e);
                }
            };

            return ValidationResult.Success;
        }

        /// <summary>
        /// Uninstall works only from the config files stored on the target, so it needs nothing
        /// that Configure found.
        /// </summary>
        public override ValidationResult RegisterUninstall(Workflow uninstallWorkflow, IDeploymentTarget target)
        {
            uninstallWorkflow.OnValidationStarted += ValidateComDeploymentForDeployed;
            uninstallWorkflow.OnValidationStarted += ValidateComPlusDeploymentForDeployed;

            uninstallWorkflow.OnExecuteStarted += UninstallCom;
            uninstallWorkflow.OnExecuteStarted += UninstallComPlus;
            return ValidationResult.Success;
        }

        /// <summary>
        /// Validates the package's COM config before install. Values expand with the package
        /// directory's expander, and registry hives with the target's RootHiveExpander.
        /// </summary>
        private void ValidateComDeployment(object sender, ValidationEventArgs e)
        {
            try
            {
                ComDeployment comDeployment = ComDeploymentFactory.ComDeployment(_comDeploymentFile, _comRegistryKeysFile, _packageDirectory.VariableExpander, e.DeploymentTarget.RootHiveExpander);

                // Missing files, a disabled deployment and a deployment with no COM servers all
                // leave nothing to validate.
                if (comDeployment == ComDeployment.Empty || comDeployment == ComDeployment.Disabled)
                {
                    return;
                }

                Log.Info("Validating COM files");

                // The deployment file is checked on its own first, then the COM deployment is
                // checked against the package's ProgData sub-files.
                e.Add(_comDeploymentFile.Validate(_packageDirectory.VariableExpander));
                e.Add(comDeployment.Validate(_packageDirectory.VariableExpander, _packageDirectory.SubFilesOf(ProgDataComponent.ProgDataFolderName)));
            }
            catch (InvalidConfigurationFileException icfe)
            {
                // A config error becomes a failure with the code for the file type it names. A
                // ComDeploymentException is reported under the ComDeployment code. Other
                // exceptions propagate.
                e.Add(ValidationResult.Failure(icfe.Message, Errors.InvalidConfigurationFilesErrorCodes[icfe.ConfigurationType]));
            }
            catch (ComDeploymentException comde)
            {
                e.Add(ValidationResult.Failure(comde.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComDeployment]));
            }
        }

        /// <summary>
        /// Runs the same check on what is already installed. Both files come from the target,
        /// values expand with the target's expander, and servers are checked against the target's
        /// PackageFiles.
        /// </summary>
        private void ValidateComDeploymentForDeployed(object sender, ValidationEventArgs e)
        {
            try
            {
                ComDeploymentFile comDeploymentFile = e.DeploymentTarget.ComDeploymentsFile();
                ComRegistryKeysFile comRegistryKeyFile = e.DeploymentTarget.ComRegistryKeyFile();

                ComDeployment comDeployment = ComDeploymentFactory.ComDeployment(comDeploymentFile, comRegistryKeyFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);

                if (comDeployment == ComDeployment.Empty || comDeployment == ComDeployment.Disabled)
                {
                    return;
                }

                e.Add(comDeployment.Validate(e.DeploymentTarget.VariableExpander, e.DeploymentTarget.PackageFiles));
            }
            catch (InvalidConfigurationFileException icfe)
            {
                e.Add(ValidationResult.Failure(icfe.Message, Errors.InvalidConfigurationFilesErrorCodes[icfe.ConfigurationType]));
            }
            catch (ConfigurationFileNotFoundException cfnfe)
            {
                // A config file missing on the target is reported with the missing-file code for
                // its type, not the invalid-file code.
                e.Add(ValidationResult.Failure(cfnfe.Message, Errors.MissingConfigurationFilesErrorCodes[cfnfe.ConfigurationType]));
            }
        }

        /// <summary>
        /// Checks the package's COM+ apps. No exception is caught here, so anything thrown by the
        /// factory or by Validate reaches the workflow.
        /// </summary>
        private void ValidateComPlusDeployment(object sender, ValidationEventArgs e)
        {
            ComPlusDeployment comPlusDeployment = ComDeploymentFactory.ComPlusDeployment(_comDeploymentFile, _comRegistryKeysFile, _packageDirectory.VariableExpander, e.DeploymentTarget.RootHiveExpander);
            if (comPlusDeployment == ComPlusDeployment.Empty || comPlusDeployment == ComPlusDeployment.Disabled)
            {
                return;
            }

            e.Add(comPlusDeployment.Validate(_packageDirectory.VariableExpander));
        }

        /// <summary>
        /// COM+ counterpart of ValidateComDeploymentForDeployed, with the same mapping of config
        /// file exceptions to error codes.
        /// </summary>
        private void ValidateComPlusDeploymentForDeployed(object sender, ValidationEventArgs e)
        {
            try
            {
                ComDeploymentFile comDeploymentFile = e.DeploymentTarget.ComDeploymentsFile();
                ComRegistryKeysFile comRegistryKeyFile = e.DeploymentTarget.ComRegistryKeyFile();

                ComPlusDeployment comPlusDeployment = ComDeploymentFactory.ComPlusDeployment(comDeploymentFile, comRegistryKeyFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);
                if (comPlusDeployment == ComPlusDeployment.Empty || comPlusDeployment == ComPlusDeployment.Disabled)
                {
                    return;
                }
                e.Add(comPlusDeployment.Validate(e.DeploymentTarget.VariableExpander));
            }
            catch (InvalidConfigurationFileException icfe)
            {
                e.Add(ValidationResult.Failure(icfe.Message, Errors.InvalidConfigurationFilesErrorCodes[icfe.ConfigurationType]));
            }
            catch (ConfigurationFileNotFoundException cfnfe)
            {
                e.Add(ValidationResult.Failure(cfnfe.Message, Errors.MissingConfigurationFilesErrorCodes[cfnfe.ConfigurationType]));
            }
        }

        /// <summary>
        /// Only a ComDeploymentException from ValidateEnvironment is reported, under the
        /// ComDeployment code.
        /// </summary>
        private void ValidateComPlusEnvironment(object sender, ValidationEventArgs e)
        {
            try
            {
                ComPlusDeployment comPlusDeployment = ComDeploymentFactory.ComPlusDeployment(_comDeploymentFile, _comRegistryKeysFile, _packageDirectory.VariableExpander, e.DeploymentTarget.RootHiveExpander);
                if (comPlusDeployment == ComPlusDeployment.Empty || comPlusDeployment == ComPlusDeployment.Disabled)
                {
                    return;
                }
                comPlusDeployment.ValidateEnvironment(_packageDirectory.VariableExpander);
            }
            catch (ComDeploymentException comde)
            {
                e.Add(ValidationResult.Failure(comde.Message, Errors.InvalidConfigurationFilesErrorCodes[ConfigurationType.ComDeployment]));
            }
        }

        /// <summary>
        /// Removes the COM+ apps recorded in the config files on the target. The factory returns
        /// Disabled only when both files exist and deployment is turned off.
        /// </summary>
        private void UninstallComPlus(object sender, DeploymentEventArgs e)
        {
            ComDeploymentFile comDeploymentFile = e.DeploymentTarget.ComDeploymentsFile();
            ComRegistryKeysFile comRegistryKeyFile = e.DeploymentTarget.ComRegistryKeyFile();
            ComPlusDeployment comPlusDeployment = ComDeploymentFactory.ComPlusDeployment(comDeploymentFile, comRegistryKeyFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);

            if (comPlusDeployment == ComPlusDeployment.Disabled)
            {
                Log.Info("COM+ deployment disabled");
            }
            else if (comPlusDeployment == ComPlusDeployment.Empty)
            {
                Log.Info("No COM+ apps found to uninstall");
            }
            else if (e.DeploymentTarget.DeployScope.IsUser)
            {
                Log.Info("COM+ apps have been found but can not be uninstalled in user deployment.");
            }
            else
            {
                Log.Info("COM+ uninstall starting");
                e.DeploymentTarget.Remove(comPlusDeployment);
                Log.Info("COM+ uninstall finished");
            }
        }

        /// <summary>
        /// Removes the COM servers recorded on the target. There is no scope check, so this also
        /// runs for user-scope deployments.
        /// </summary>
        private void UninstallCom(object sender, DeploymentEventArgs e)
        {
            ComDeploymentFile comDeploymentFile = e.DeploymentTarget.ComDeploymentsFile();
            ComRegistryKeysFile comRegistryKeyFile = e.DeploymentTarget.ComRegistryKeyFile();
            ComDeployment comDeployment = ComDeploymentFactory.ComDeployment(comDeploymentFile, comRegistryKeyFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);

            if (comDeployment == ComDeployment.Disabled)
            {
                Log.Info("COM deployment disabled");
            }
            else if (comDeployment == ComDeployment.Empty)
            {
                Log.Info("No COM apps found to uninstall");
            }
            else
            {
                Log.Info("COM uninstall starting");
                e.DeploymentTarget.Remove(comDeployment);
                Log.Info("COM uninstall finished");
            }
        }

        /// <summary>
        /// Unlike ValidateComDeployment, installation expands the package's COM servers with the
        /// target's VariableExpander rather than the package directory's.
        /// </summary>
        private void InstallCom(object sender, DeploymentEventArgs e)
        {
            ComDeployment comDeployment = ComDeploymentFactory.ComDeployment(_comDeploymentFile, _comRegistryKeysFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);

            if (comDeployment == ComDeployment.Disabled)
            {
                Log.Info("COM deployment disabled");
            }
            else if (comDeployment == ComDeployment.Empty)
            {
                Log.Info("No COM servers found to deploy");
            }
            else
            {
                Log.Info("COM deployment starting");
                e.DeploymentTarget.Deploy(comDeployment);
                Log.Info("COM deployment finished");
            }
        }

        private void InstallComPlus(object sender, DeploymentEventArgs e)
        {
            ComPlusDeployment comPlusDeployment = ComDeploymentFactory.ComPlusDeployment(_comDeploymentFile, _comRegistryKeysFile, e.DeploymentTarget.VariableExpander, e.DeploymentTarget.RootHiveExpander);

            if (comPlusDeployment == ComPlusDeployment.Disabled)
            {
                Log.Info("COM+ deployment disabled");
            }
            else if (comPlusDeployment == ComPlusDeployment.Empty)
            {
                Log.Info("No COM+ apps found to deploy");
            }
            else if (e.DeploymentTarget.DeployScope.IsUser)
            {
                Log.Info("COM+ apps have been found but can not be installed in user deployment.");
            }
            else
            {
                Log.Info("COM+ deployment starting");
                e.DeploymentTarget.Deploy(comPlusDeployment);
                Log.Info("COM+ deployment finished");
            }
        }

        /// <summary>
        /// Copies each config file that Configure found, independently, so a lone deployment or
        /// keys file still reaches the target.
        /// </summary>
        private void DeployFiles(object sender, DeploymentEventArgs e)
        {
            if (_comDeploymentPackageFile != null)
            {
                e.DeploymentTarget.Copy(_comDeploymentPackageFile);
            }

            if (_comRegistryKeysPackageFile != null)
            {
                e.DeploymentTarget.Copy(_comRegistryKeysPackageFile);
            }

        }

        /// <summary>
        /// At run time, registry keys are written only when a keys file exists and deploy did not
        /// already write them. EndGuard is called in both branches.
        /// </summary>
        public override ValidationResult RegisterRun(Workflow runWorkflow, string[] runConditions, ContainerVariables.IVariableExpander expander, IDeploymentTarget deploymentTarget)
        {
            if (_comRegistryKeysPackageFile == null || deploymentTarget.ShouldWriteRegistryOnDeploy())
            {
                runWorkflow.OnExecuteStarted += (s, e) =>
                {
                    e.DeploymentTarget.EndGuard();
                };
                return ValidationResult.Success;
            }

            // Registry keys are written before EndGuard. Writing uses the captured
            // deploymentTarget, while EndGuard uses the event's target.
            runWorkflow.OnExecuteStarted += (s, e) =>
            {
                WriteRegistry(deploymentTarget, e);
                e.DeploymentTarget.EndGuard();
            };
            return ValidationResult.Success;
        }


        /// <summary>
        /// Sends every entry from the keys file's ComKeys to the target, expanded with the target's
        /// expander. Callers reach here only when _comRegistryKeysPackageFile is set, and Configure
        /// sets _comRegistryKeysFile alongside it.
        /// </summary>
        private void WriteRegistry(IDeploymentTarget target, DeploymentEventArgs e)
        {
            Log.Info("Writing com registry keys.");
            foreach (Core.Registry.RegistryWriteEntry entry in _comRegistryKeysFile.ComKeys())
            {
                target.Run(entry, target.VariableExpander);
            }
        }
    }
}
