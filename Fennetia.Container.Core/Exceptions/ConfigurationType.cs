namespace Fennetia.Container.Core.Exceptions
{
    /// <summary>
    /// The package configuration files that Errors maps to exit codes.
    /// </summary>
    public enum ConfigurationType
    {
        Metadata,
        Programs,
        Shortcuts,
        EnvironmentVariables,
        AppRegistry,
        FileAssociations,
        Eula,
        DeploymentScript,
        ComDeployment,
        ComRegistryKeys,
        ServicesScript,
        AccessToken,
        RefreshToken
    }
}
