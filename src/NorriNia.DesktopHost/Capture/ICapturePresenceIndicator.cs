namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Notice shown to the local user while the desktop is captured; the user may ask to stop from it.
/// </summary>
internal interface ICapturePresenceIndicator : IDisposable
{
    event Action? UserStopRequested;

    bool Show();

    void Hide();
}

internal readonly record struct PresenceSessionInfo(
    string? OperatorDisplayName,
    string? TicketLabel,
    IReadOnlyList<string>? Scopes,
    DateTimeOffset? StartedAt);

/// <summary>
/// Presence indicator that never shows anything; Show reports success and it owns no window, so
/// callers proceed as if a notice were displayed.
/// </summary>
internal sealed class NoOpCapturePresenceIndicator : ICapturePresenceIndicator, IDisposable
{
    private NoOpCapturePresenceIndicator()
    {
    }

    /// <summary>Process-wide singleton.</summary>
    public static NoOpCapturePresenceIndicator Instance { get; } = new();

    /// <summary>
    /// Handlers are discarded, so UserStopRequested never fires from this instance.
    /// </summary>
    public event Action? UserStopRequested
    {
        add
        {
        }

        remove
        {
        }
    }

    public bool Show() => true;

    public void Hide()
    {
    }

    public bool OwnsHwnd(nint hwnd) => false;

    public void UpdateSessionInfo(PresenceSessionInfo info)
    {
    }

    public void Dispose()
    {
    }
}
