/*
 * Defines the message types, result codes, envelope and payload for reading and changing the
 * unattended access setting over local IPC. IsAllowed accepts only get, set and state, compared
 * ordinally.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>Unattended Access Policy IPC.</summary>
public static class UnattendedAccessIpcMessageTypes
{
    public const string Get = "unattended.get";
    public const string Set = "unattended.set";
    public const string State = "unattended.state";

    public static bool IsAllowed(string type) =>
        string.Equals(type, Get, StringComparison.Ordinal)
        || string.Equals(type, Set, StringComparison.Ordinal)
        || string.Equals(type, State, StringComparison.Ordinal);
}

public static class UnattendedAccessIpcResults
{
    public const string Ok = "ok";
    public const string RejectedSessionActive = "rejected_session_active";
    public const string RejectedNotAllowed = "rejected_not_allowed";
    public const string Failed = "failed";
}

public sealed class UnattendedAccessIpcEnvelope
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// New envelopes carry the unattended access schema version from ContractVersions by default.
    /// </summary>
    public int SchemaVersion { get; set; } = ContractVersions.UnattendedAccessIpcSchemaVersion;
    public UnattendedAccessIpcPayload? Payload { get; set; }
}

public sealed class UnattendedAccessIpcPayload
{
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool Enabled { get; set; }
    public string? Result { get; set; } // set-result only
}
