namespace NorriNia.Core.Ipc;

/// <summary>Local named pipe on which the Tray asks the service to end the remote-assist session.</summary>
public static class SessionStopPipe
{
    /// <summary>
    /// Both ends must use this exact name.
    /// </summary>
    public const string PipeName = "NorriNia.SessionStop";
    public const int MaxFrameBytes = 1024;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Ending a session also stops its helpers, so the answer may take a while.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
}
