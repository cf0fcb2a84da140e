using System.ServiceProcess;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Maps service manager states to the lowercase wire values shared by the service jobs and the
/// monitoring service rows.
/// </summary>
public static class ServiceStatusMapper
{
    public static string MapStatus(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Running => "running",
        ServiceControllerStatus.Stopped => "stopped",
        ServiceControllerStatus.Paused => "paused",
        ServiceControllerStatus.StartPending => "start_pending",
        ServiceControllerStatus.StopPending => "stop_pending",
        ServiceControllerStatus.ContinuePending => "continue_pending",
        ServiceControllerStatus.PausePending => "pause_pending",
        _ => "unknown",
    };

    public static string? MapStartType(ServiceStartMode startMode) => startMode switch
    {
        ServiceStartMode.Boot => "boot",
        ServiceStartMode.System => "system",
        ServiceStartMode.Automatic => "automatic",
        ServiceStartMode.Manual => "manual",
        ServiceStartMode.Disabled => "disabled",
        _ => null,
    };
}
