/*
 * Defines the consent message sent over IPC: an envelope with a schema version defaulted from
 * shared constants and a free-form Type, plus a payload where every field except the session and
 * device ids may be null.
 */
namespace NorriNia.Contracts.Ipc;

public sealed class ConsentIpcEnvelope
{
    public int SchemaVersion { get; set; } = ContractVersions.ConsentIpcSchemaVersion;
    public string Type { get; set; } = string.Empty;
    public ConsentIpcPayload? Payload { get; set; }
}

public sealed class ConsentIpcPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public IReadOnlyList<string>? Scopes { get; set; }
    public string? OperatorDisplayName { get; set; }
    public string? OrganizationDisplayName { get; set; }
    public string? TicketId { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public Guid? CorrelationId { get; set; }
    public string? Decision { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
}
