namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Multi-monitor lab path (Service ↔ SecureHost child, stdio JSONL).
/// Separate from <see cref="DesktopHostIpcEnvelope"/> so the lab spike does not require
/// changes to the shipped desktop host IPC handlers.
/// </summary>
public sealed class LabMonitorSwitchIpcEnvelope
{
    /// <summary>
    /// The lab envelope uses its own type strings and allow-list, so these messages never pass the
    /// desktop host checker.
    /// </summary>
    public int SchemaVersion { get; set; } = ContractVersions.LabMonitorSwitchIpcSchemaVersion;
    public string Type { get; set; } = string.Empty;
    public LabMonitorSwitchIpcPayload? Payload { get; set; }
}

public sealed class LabMonitorSwitchIpcPayload
{
    public Guid SessionId { get; set; }
    /// <summary>
    /// Monitor index for the switch. Result is used by monitor.switch.result.
    /// </summary>
    public int MonitorIndex { get; set; }
    public string? Result { get; set; }
}

public static class LabMonitorSwitchIpcMessageTypes
{
    public const string MonitorSwitch = "monitor.switch";
    public const string MonitorSwitchResult = "monitor.switch.result";

    /// <summary>
    /// Exact ordinal match on only the two lab types.
    /// </summary>
    public static bool IsAllowed(string type)
    {
        return string.Equals(type, MonitorSwitch, StringComparison.Ordinal)
            || string.Equals(type, MonitorSwitchResult, StringComparison.Ordinal);
    }
}
