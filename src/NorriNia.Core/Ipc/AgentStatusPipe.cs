namespace NorriNia.Core.Ipc;

/// <summary>Local named pipe on which the service pushes the agent status to the Tray.</summary>
public static class AgentStatusPipe
{
    /// <summary>
    /// Both ends must use this exact name.
    /// </summary>
    public const string PipeName = "NorriNia.AgentStatus";
    public const int MaxFrameBytes = 4096;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause between a lost or failed connection and the next attempt.
    /// </summary>
    public static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
}
