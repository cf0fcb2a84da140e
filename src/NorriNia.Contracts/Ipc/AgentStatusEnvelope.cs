/*
 * Carries one device's agent status report as a versioned message. By default the envelope takes
 * its schema version and type from shared constants, and the payload holds the device's agent
 * state.
 */
namespace NorriNia.Contracts.Ipc;

public sealed class AgentStatusEnvelope
{
    public int SchemaVersion { get; set; } = ContractVersions.AgentStatusSchemaVersion;
    public string Type { get; set; } = AgentStatusMessageTypes.AgentStatus;
    public AgentStatusSnapshot Payload { get; set; } = new();
}

public sealed class AgentStatusSnapshot
{
    public Guid DeviceId { get; set; }
    public string Uid { get; set; } = string.Empty;
    public bool Online { get; set; }
    public string AgentVersion { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; set; }
    /// <summary>Hint for SecureHost child = data plane (remote assist in progress).</summary>
    public bool RemoteAssistActive { get; set; }
    /// <summary>
    /// Nothing here ties this id to RemoteAssistActive. An unset value reads as Guid.Empty.
    /// </summary>
    public Guid RemoteAssistSessionId { get; set; }
}
