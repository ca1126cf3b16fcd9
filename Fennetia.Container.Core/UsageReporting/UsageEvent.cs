namespace Fennetia.Container.Core.UsageReporting
{
    /// <summary>
    /// The events a deployment target reports through the usage tool, by name.
    /// </summary>
    public enum UsageEvent
    {
        DeploymentDone,
        UninstallAttempted
    }
}
