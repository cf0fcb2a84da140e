namespace NorriNia.Core.Ipc;

/// <summary>Local named pipe for reading and changing the unattended-access flag.</summary>
public static class UnattendedAccessPipe
{
    /// <summary>
    /// Both ends must use this exact name.
    /// </summary>
    public const string PipeName = "NorriNia.UnattendedAccess";
    /// <summary>
    /// Cap on the JSON body; the server's 1028-byte pipe buffers hold one frame with its prefix.
    /// </summary>
    public const int MaxFrameBytes = 1024;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
}
