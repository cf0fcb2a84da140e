/*
 * Defines the payloads exchanged over the device WebSocket. They cover a hello and its
 * acknowledgement, heartbeats with optional health, and inventory snapshots. Jobs run as a
 * dispatch, ack, progress and result sequence, and remote-assistance sessions as a request,
 * consent, WebRTC SDP and ICE exchange, and end. Job messages share the JobId and JobTargetId
 * pair, and session messages share SessionId and DeviceId, so a reply can be matched to what it
 * answers. Open-ended data such as inventory, job parameters and results stays as raw JsonElement.
 */
using System.Text.Json;

namespace NorriNia.Contracts.Wss;

public sealed class DeviceHelloPayload
{
    public Guid DeviceId { get; set; }
    public string AgentToken { get; set; } = string.Empty;
    public string? Hostname { get; set; }
    public string? AgentVersion { get; set; }
    public string? Platform { get; set; }
}

public sealed class DeviceHelloAckPayload
{
    public Guid DeviceId { get; set; }
    public DateTimeOffset ServerTime { get; set; }
    public int PresenceTtlSeconds { get; set; }
}

public sealed class DeviceHeartbeatPayload
{
    public Guid DeviceId { get; set; }
    /// <summary>
    /// Nullable, so a heartbeat can leave out the capability list and the health block.
    /// </summary>
    public IReadOnlyList<string>? Capabilities { get; set; }
    public HeartbeatHealthPayload? Health { get; set; }
}

public sealed class HeartbeatHealthPayload
{
    public int QueueDepth { get; set; }
    public DateTimeOffset? LastInventoryAt { get; set; }
    public string? Agent { get; set; }
    public string? UpdateState { get; set; }
    public string? LastJobError { get; set; }
}

public sealed class InventorySnapshotPayload
{
    public Guid DeviceId { get; set; }
    /// <summary>
    /// Defaults to the shared ContractVersions constant, so senders need not set it. Inventory
    /// stays default(JsonElement), whose ValueKind is Undefined, until it is assigned.
    /// </summary>
    public int SchemaVersion { get; set; } = ContractVersions.InventorySchemaVersion;
    public JsonElement Inventory { get; set; }
}

public sealed class JobDispatchPayload
{
    public Guid JobId { get; set; }
    public Guid JobTargetId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public int ActionVersion { get; set; }
    /// <summary>
    /// Parameters stays raw JSON whose shape depends on ActionType and ActionVersion; ExpiresAt is
    /// optional and null when none is sent.
    /// </summary>
    public JsonElement Parameters { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Optional detached JWS integrity signature.
    /// </summary>
    public IntegrityPayload? Integrity { get; set; }
}

public sealed class IntegrityPayload
{
    public string? Alg { get; set; }
    public string? Jws { get; set; }
}

public sealed class JobAckPayload
{
    public Guid JobId { get; set; }
    public Guid JobTargetId { get; set; }
    public bool Accepted { get; set; }
    public string? Reason { get; set; }
}

public sealed class JobProgressPayload
{
    public Guid JobId { get; set; }
    public Guid JobTargetId { get; set; }
    public int? Percent { get; set; }
    public string? Message { get; set; }
}

public sealed class JobResultPayload
{
    public Guid JobId { get; set; }
    public Guid JobTargetId { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Result is a nullable JsonElement, so it may be JSON null or absent; ErrorCode and
    /// ErrorMessage are separate optional strings.
    /// </summary>
    public JsonElement? Result { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class SessionRequestPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a request built without scopes holds an empty list rather
    /// than null. SessionScopes.IsKnown can check each entry.
    /// </summary>
    public IReadOnlyList<string> Scopes { get; set; } = Array.Empty<string>();
    public DateTimeOffset ExpiresAt { get; set; }
    public string? OperatorDisplayName { get; set; }
    public Guid? CorrelationId { get; set; }
    public string? TicketId { get; set; }
    public string? OrganizationDisplayName { get; set; }
}

public sealed class SessionConsentPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public string Decision { get; set; } = string.Empty;
    public DateTimeOffset? DecidedAt { get; set; }
}

public static class SessionScopes
{
    public const string View = "view";
    public const string Input = "input";
    public const string SecureDesktop = "secure_desktop";
    /// <summary>
    /// Exact ordinal match against the three scopes; unknown, differently cased or null input gives
    /// false.
    /// </summary>
    public static bool IsKnown(string scope) =>
        string.Equals(scope, View, StringComparison.Ordinal)
        || string.Equals(scope, Input, StringComparison.Ordinal)
        || string.Equals(scope, SecureDesktop, StringComparison.Ordinal);
}

public sealed class WebrtcSdpPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public string Sdp { get; set; } = string.Empty;
}

public sealed class WebrtcIcePayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public string Candidate { get; set; } = string.Empty;
    /// <summary>
    /// SdpMid and SdpMlineIndex are both optional, as in WebRTC ICE candidates, where either may
    /// identify the media line.
    /// </summary>
    public string? SdpMid { get; set; }
    public int? SdpMlineIndex { get; set; }
}

public sealed class SessionEndPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Message { get; set; }
}

public static class SessionEndReasons
{
    public const string OperatorEnded = "operator_ended";
    public const string EndpointEnded = "endpoint_ended";
    public const string ConsentDeclined = "consent_declined";
    public const string ConsentExpired = "consent_expired";
    public const string Failed = "failed";
    public const string Superseded = "superseded";

    /// <summary>
    /// Ordinal match against the six reason constants; anything else, including a null or
    /// differently cased reason, returns false.
    /// </summary>
    public static bool IsKnown(string reason) =>
        string.Equals(reason, OperatorEnded, StringComparison.Ordinal)
        || string.Equals(reason, EndpointEnded, StringComparison.Ordinal)
        || string.Equals(reason, ConsentDeclined, StringComparison.Ordinal)
        || string.Equals(reason, ConsentExpired, StringComparison.Ordinal)
        || string.Equals(reason, Failed, StringComparison.Ordinal)
        || string.Equals(reason, Superseded, StringComparison.Ordinal);
}
