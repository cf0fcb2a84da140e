/*
 * Defines the message types, result values, envelope and payload for the local session stop
 * exchange. IsAllowed accepts only the two type strings, compared ordinally.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>Agent stop IPC message types (client ↔ local agent only).</summary>
public static class SessionStopIpcMessageTypes
{
    public const string SessionStop = "session.stop";
    public const string SessionStopResult = "session.stop.result";

    public static bool IsAllowed(string type) =>
        string.Equals(type, SessionStop, StringComparison.Ordinal)
        || string.Equals(type, SessionStopResult, StringComparison.Ordinal);
}

/// <summary>Result values for <c>session.stop.result</c>.</summary>
public static class SessionStopIpcResults
{
    public const string Ended = "ended";
    public const string Ignored = "ignored";
}

/// <summary>Envelope for <c>session.stop</c> / <c>session.stop.result</c>.</summary>
public sealed class SessionStopIpcEnvelope
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// New envelopes default to the current stop IPC schema version from ContractVersions.
    /// </summary>
    public int SchemaVersion { get; set; } = ContractVersions.SessionStopIpcSchemaVersion;
    public SessionStopIpcPayload? Payload { get; set; }
}

public sealed class SessionStopIpcPayload
{
    /// <summary>
    /// An unset payload carries Guid.Empty.
    /// </summary>
    public Guid SessionId { get; set; }
    public string? Result { get; set; } // result only
}
