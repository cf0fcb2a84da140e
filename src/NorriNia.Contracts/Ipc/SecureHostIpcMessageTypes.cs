/*
 * Defines the message type names for the secure host IPC channel and a whitelist check over them.
 * IsAllowed compares the type ordinally against each of the ten constants, so matching is
 * case-sensitive and an unlisted or null type returns false.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>
/// SECURE-CONTROL-HOST IPC-Nachrichttypen.
/// </summary>
public static class SecureHostIpcMessageTypes
{
    public const string Hello = "securehost.hello";
    public const string HelloAck = "securehost.hello_ack";
    public const string Heartbeat = "securehost.heartbeat";
    public const string Stop = "securehost.stop";
    public const string Attach = "securehost.attach";
    public const string AttachAck = "securehost.attach_ack";
    public const string Input = "securehost.input";
    public const string InputAck = "securehost.input_ack";
    public const string UserStop = "securehost.user_stop";
    public const string CaptureMeta = "securehost.capture_meta";

    /// <summary>
    /// A newly added constant is rejected until it is also added to this chain.
    /// </summary>
    public static bool IsAllowed(string type) =>
        string.Equals(type, Hello, StringComparison.Ordinal)
        || string.Equals(type, HelloAck, StringComparison.Ordinal)
        || string.Equals(type, Heartbeat, StringComparison.Ordinal)
        || string.Equals(type, Stop, StringComparison.Ordinal)
        || string.Equals(type, Attach, StringComparison.Ordinal)
        || string.Equals(type, AttachAck, StringComparison.Ordinal)
        || string.Equals(type, Input, StringComparison.Ordinal)
        || string.Equals(type, InputAck, StringComparison.Ordinal)
        || string.Equals(type, UserStop, StringComparison.Ordinal)
        || string.Equals(type, CaptureMeta, StringComparison.Ordinal);
}
