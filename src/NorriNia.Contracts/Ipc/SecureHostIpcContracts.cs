/*
 * Declares the JSON shapes for messages exchanged with a secure host process: an envelope with a
 * schema version, a type string and one flat payload. All payload members are optional except the
 * session id, so each message type fills only the fields it uses and leaves the rest null.
 * SecureHostInputKinds holds the input kinds that may pass.
 */
using System.Text.Json.Serialization;

namespace NorriNia.Contracts.Ipc;

public sealed class SecureHostIpcEnvelope
{
    /// <summary>
    /// Defaults to ContractVersions.SecureHostIpcSchemaVersion, so an envelope built in code
    /// carries that version unless it is overwritten.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = ContractVersions.SecureHostIpcSchemaVersion;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonPropertyName("payload")]
    public SecureHostIpcPayload? Payload { get; set; }
}

public sealed class SecureHostIpcPayload
{
    /// <summary>
    /// Not nullable, so a payload deserialized without sessionId gets Guid.Empty.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; set; }

    [JsonPropertyName("parentPid")]
    public int? ParentPid { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("attached")]
    public bool? Attached { get; set; }

    [JsonPropertyName("captureProbeOk")]
    public bool? CaptureProbeOk { get; set; }

    [JsonPropertyName("captureWidth")]
    public int? CaptureWidth { get; set; }

    [JsonPropertyName("captureHeight")]
    public int? CaptureHeight { get; set; }

    [JsonPropertyName("inputKind")]
    public string? InputKind { get; set; }

    [JsonPropertyName("absX")]
    public int? AbsX { get; set; }

    [JsonPropertyName("absY")]
    public int? AbsY { get; set; }

    [JsonPropertyName("button")]
    public string? Button { get; set; }

    [JsonPropertyName("down")]
    public bool? Down { get; set; }

    /// <summary>Win32 file mapping for frame.shm.map (helper-created section).</summary>
    [JsonPropertyName("captureSection")]
    public string? CaptureSection { get; set; }

    [JsonPropertyName("slotBytes")]
    public int? SlotBytes { get; set; }

    [JsonPropertyName("captureFpsCap")]
    public int? CaptureFpsCap { get; set; }

    [JsonPropertyName("seq")]
    public long? Seq { get; set; }

    [JsonPropertyName("slot")]
    public int? Slot { get; set; }

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }

    [JsonPropertyName("stride")]
    public int? Stride { get; set; }

    [JsonPropertyName("format")]
    public string? Format { get; set; }

    [JsonPropertyName("nativeWidth")]
    public int? NativeWidth { get; set; }

    [JsonPropertyName("nativeHeight")]
    public int? NativeHeight { get; set; }

    /// <summary>Echoes <c>frame.request.corrId</c> for request/response correlation.</summary>
    [JsonPropertyName("corrId")]
    public long? CorrId { get; set; }

    [JsonPropertyName("ok")]
    public bool? Ok { get; set; }
}

public static class SecureHostInputKinds
{
    /// <summary>Absolute virtual-screen coordinates (allow-listed).</summary>
    public const string MouseMove = "mouse.move";

    public const string MouseButton = "mouse.button";

    /// <summary>
    /// Exact, case-sensitive ordinal match against the two kinds; any other string, including a
    /// null kind, returns false.
    /// </summary>
    public static bool IsAllowed(string kind) =>
        string.Equals(kind, MouseMove, StringComparison.Ordinal) ||
        string.Equals(kind, MouseButton, StringComparison.Ordinal);
}
