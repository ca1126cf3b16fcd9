/*
 * Turns the two COM config files into a COM or COM+ deployment. When there is nothing to do, it
 * returns the shared Empty or Disabled instance instead of building one. Both methods apply the
 * same checks in the same order.
 */
using System.Linq;
using Fennetia.Container.Core.ContainerVariables;

namespace Fennetia.Container.Core.Com
{
    internal static class ComDeploymentFactory
    {
        /// <summary>
        /// Values in the deployment file expand with validationExpander, and registry data with
        /// rootHiveExpander. Either file null or absent gives Empty. Both present but deployment
        /// turned off gives Disabled. Enabled but with no COM servers gives Empty again.
        /// </summary>
        public static ComDeployment ComDeployment(
            ComDeploymentFile deploymentFile,
            ComRegistryKeysFile comRegistryKeyFile,
            IVariableExpander validationExpander,
            IVariableExpander rootHiveExpander)
        {
            // Both files are required, so a deployment file without its keys file still yields
            // Empty.
            if (deploymentFile == null || comRegistryKeyFile == null || !deploymentFile.Exists || !comRegistryKeyFile.Exists)
            {
                return Com.ComDeployment.Empty;
            }

            if (!deploymentFile.IsDeploymentEnabled)
            {
                return Com.ComDeployment.Disabled;
            }

            var comServers = deploymentFile.ComServers(validationExpander).ToList();
            if (comServers.Any())
            {
                return new ComDeployment(comServers,
                    comRegistryKeyFile.ClassRegistrations(rootHiveExpander),
                    comRegistryKeyFile.AppRegistrations(rootHiveExpander));
            }

            return Com.ComDeployment.Empty;
        }

        /// <summary>
        /// COM+ variant. Along with class registrations, it passes type library and interface keys
        /// instead of app registrations.
        /// </summary>
        public static ComPlusDeployment ComPlusDeployment(
            ComDeploymentFile deploymentFile,
            ComRegistryKeysFile comRegistryKeysFile,
            IVariableExpander validationExpander,
            IVariableExpander rootHiveExpander)
        {
            if (deploymentFile == null || comRegistryKeysFile == null || !deploymentFile.Exists || !comRegistryKeysFile.Exists)
            {
                return Com.ComPlusDeployment.Empty;
            }

            if (!deploymentFile.IsDeploymentEnabled)
            {
                return Com.ComPlusDeployment.Disabled;
            }

            var comPlusApps = deploymentFile.ComPlusApps(validationExpander).ToList();

            if (comPlusApps.Any())
            {
                return new ComPlusDeployment(
                    comPlusApps,
                    comRegistryKeysFile.ClassRegistrations(rootHiveExpander),
                    comRegistryKeysFile.TypeLibKeys(rootHiveExpander),
                    comRegistryKeysFile.InterfaceKeys(rootHiveExpander));
            }

            return Com.ComPlusDeployment.Empty;
        }
    }
}
