/*
 * Holds the per-session pipe name, the frame-size cap and the timeouts for the secure-host pipe
 * handshake.
 */
namespace NorriNia.Core.Consent;

/// <summary>
/// Named-pipe settings for the secure-host handshake.
/// </summary>
public static class SecureHostPipe
{
    public const string PipeNamePrefix = "NorriNia.SecureHost.";
    /// <summary>
    /// Upper bound on a frame's JSON body in SecureHostFrameCodec; the 4-byte length prefix is not
    /// counted.
    /// </summary>
    public const int MaxFrameBytes = 16384;
    public static string PipeNameForSession(Guid sessionId) =>
        PipeNamePrefix + sessionId.ToString("N");

    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan StopWaitTimeout = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan AttachAckTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan InputAckTimeout = TimeSpan.FromMilliseconds(200);
}
