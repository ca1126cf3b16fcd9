/*
 * Picks the run token store for a package by searching Roaming, Local and Common in that order and
 * returning the first that already holds its token. For example, a token present in both Local and
 * Common selects Local. When no store holds a token, the deployment scope decides.
 */
namespace Fennetia.Container.Core.Licensing.Run
{
    public static class RunTokenStoreFactory
    {
        public static RunTokenStore RunTokenStore(PackageId packageId, DeploymentScope scope)
        {
            if (Core.Licensing.Run.RunTokenStore.Roaming.HasToken(packageId))
            {
                return Core.Licensing.Run.RunTokenStore.Roaming;
            }
            if (Core.Licensing.Run.RunTokenStore.Local.HasToken(packageId))
            {
                return Core.Licensing.Run.RunTokenStore.Local;
            }
            if (Core.Licensing.Run.RunTokenStore.Common.HasToken(packageId))
            {
                return Core.Licensing.Run.RunTokenStore.Common;
            }
            return Core.Licensing.Run.RunTokenStore.CreateFrom(scope);
        }
    }
}
