/*
 * Names each job action and its version number, and groups related names through predicates. Every
 * action here has a capability string in AgentCapabilities formed by prefixing "job:", such as
 * service.query and job:service.query.
 */
namespace NorriNia.Contracts.Wss;

/// <summary>Job action type names and their versions.</summary>
public static class JobActions
{
    public const string InventoryRefresh = "inventory.refresh";
    public const string AgentHealth = "agent.health";
    public const string ServiceQuery = "service.query";
    public const string ProcessList = "process.list";
    /// <summary>
    /// Both spellings of software refresh share the one InventorySoftwareRefreshVersion, and
    /// IsSoftwareRefreshAction treats them as the same action.
    /// </summary>
    public const string InventorySoftwareRefreshCanonical = "inventory.software.refresh";
    public const string InventorySoftwareRefresh = "inventory.software_refresh";
    public const string ServiceStart = "service.start";
    public const string ServiceStop = "service.stop";
    public const string ServiceRestart = "service.restart";
    public const string ProcessTerminate = "process.terminate";
    public const string ScriptRun = "script.run";
    public const string PackageDeploy = "package.deploy";
    public const string DeviceReboot = "device.reboot";
    public const string DeviceShutdown = "device.shutdown";
    public const string WindowsUpdateScan = "windows_update.scan";
    public const string AgentUpdate = "agent.update";

    /// <summary>
    /// Each action is at version 1. The version constants pair with the names above by prefix, e.g.
    /// ServiceQuery and ServiceQueryVersion.
    /// </summary>
    public const int InventoryRefreshVersion = 1;
    public const int AgentHealthVersion = 1;
    public const int ServiceQueryVersion = 1;
    public const int ProcessListVersion = 1;
    public const int InventorySoftwareRefreshVersion = 1;
    public const int ServiceStartVersion = 1;
    public const int ServiceStopVersion = 1;
    public const int ServiceRestartVersion = 1;
    public const int ProcessTerminateVersion = 1;
    public const int ScriptRunVersion = 1;
    public const int PackageDeployVersion = 1;
    public const int DeviceRebootVersion = 1;
    public const int DeviceShutdownVersion = 1;
    public const int WindowsUpdateScanVersion = 1;
    public const int AgentUpdateVersion = 1;

    /// <summary>
    /// Ordinal comparison: "inventory.software.refresh" and "inventory.software_refresh" match,
    /// while "Inventory.Software.Refresh" does not.
    /// </summary>
    public static bool IsSoftwareRefreshAction(string actionType) =>
        string.Equals(actionType, InventorySoftwareRefreshCanonical, StringComparison.Ordinal)
        || string.Equals(actionType, InventorySoftwareRefresh, StringComparison.Ordinal);

    /// <summary>
    /// True only for device.reboot and device.shutdown.
    /// </summary>
    public static bool IsDevicePowerAction(string actionType) =>
        string.Equals(actionType, DeviceReboot, StringComparison.Ordinal)
        || string.Equals(actionType, DeviceShutdown, StringComparison.Ordinal);

    /// <summary>
    /// Same exact-match rule; any other case or null returns false.
    /// </summary>
    public static bool IsAgentUpdateAction(string actionType) =>
        string.Equals(actionType, AgentUpdate, StringComparison.Ordinal);
}
