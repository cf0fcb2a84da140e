namespace NorriNia.Core.Consent;

/// <summary>
/// Wire protocol for AgentCore ↔ DesktopHost.
/// Client connects to a session-scoped duplex pipe; server is AgentCore.
/// </summary>
public static class DesktopHostPipe
{
    public const string PipeNamePrefix = "NorriNia.DesktopHost.";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name is the prefix plus 32
    /// characters.
    /// </summary>
    public static string PipeNameForSession(Guid sessionId) => PipeNamePrefix + sessionId.ToString("N");

    /// <summary>Max UTF-8 JSON envelope size (excluding the 4-byte length prefix).</summary>
    public const int MaxFrameBytes = 96 * 1024;

    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan InputAckTimeout = TimeSpan.FromMilliseconds(500);
}
