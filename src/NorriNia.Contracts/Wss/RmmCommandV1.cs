/*
 * Defines the versioned command envelope for job dispatch. Its JsonPropertyName attributes fix
 * each wire name regardless of the serializer's naming policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorriNia.Contracts.Wss;

/// <summary>
/// Canonical RMM command envelope for job dispatch.
/// All fields use snake_case JSON naming.
/// </summary>
public sealed class RmmCommandV1
{
    [JsonPropertyName("command_id")]
    public Guid CommandId { get; set; }

    [JsonPropertyName("job_id")]
    public Guid JobId { get; set; }

    [JsonPropertyName("job_target_id")]
    public Guid JobTargetId { get; set; }

    [JsonPropertyName("device_id")]
    public Guid DeviceId { get; set; }

    [JsonPropertyName("tenant_id")]
    public Guid TenantId { get; set; }

    /// <summary>
    /// Marked required, so object initializers must set it, and System.Text.Json deserialization
    /// fails when it is missing. PolicyVersion and Actor are required the same way.
    /// </summary>
    [JsonPropertyName("action_type")]
    public required string ActionType { get; set; }

    [JsonPropertyName("action_version")]
    public int ActionVersion { get; set; }

    [JsonPropertyName("parameters")]
    public JsonElement Parameters { get; set; }

    [JsonPropertyName("issued_at")]
    public DateTimeOffset IssuedAt { get; set; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("policy_version")]
    public required string PolicyVersion { get; set; }

    [JsonPropertyName("actor")]
    public required RmmCommandActorV1 Actor { get; set; }
}

/// <summary>
/// Has no members, so an actor serializes as an empty JSON object.
/// </summary>
public sealed class RmmCommandActorV1
{
}
