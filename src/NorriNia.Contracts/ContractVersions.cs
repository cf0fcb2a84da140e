/*
 * Central version constants for the gateway, the wire protocol draft, the inventory and monitoring
 * schemas, and each local IPC channel. The IPC envelope classes take their default SchemaVersion
 * from here, so changing a value changes what newly built envelopes carry.
 */
namespace NorriNia.Contracts;

public static class ContractVersions
{
    public const string GatewayM1 = "0.1.0-m1";
    public const string Gateway = "0.4.0";
    public const string RaWssDraft = "0.5.0-draft";
    /// <summary>
    /// Envelope and inventory schema versions are integers, while the V1 inventory and monitoring
    /// schema versions are dotted strings.
    /// </summary>
    public const int EnvelopeSchemaVersion = 1;
    public const int InventorySchemaVersion = 2;
    public const string InventoryV1SchemaVersion = "1.0";
    public const string SoftwareInventoryV1SchemaVersion = "1.0";
    public const string DeviceInventoryV1SchemaVersion = "1.1";
    public const string MonitoringBatchV1SchemaVersion = "1.0";
    public const int AgentStatusSchemaVersion = 1;
    public const int ConsentIpcSchemaVersion = 1;

    /// <summary>Local agent stop IPC (client ↔ service).</summary>
    public const int SessionStopIpcSchemaVersion = 1;
    public const int UnattendedAccessIpcSchemaVersion = 1;

    /// <summary>Support ticket IPC.</summary>
    public const int SupportTicketIpcSchemaVersion = 1;

    public const int LabMonitorSwitchIpcSchemaVersion = 1;
    public const int DesktopHostIpcSchemaVersion = 1;
    public const int SecureHostIpcSchemaVersion = 1;
}
