namespace NorriNia.DesktopHost.Capture;

/// <summary>Source of raw BGRA desktop frames for the lab encoder.</summary>
internal interface ILabRawVideoPump : IAsyncDisposable
{
    event Action<LabRawVideoFrame>? FrameArrived;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();
}

/// <summary>Pump that also hands out each emitted frame before the cursor is drawn, with the native size.</summary>
internal interface ICursorFreeDesktopTap
{
    event Action<LabRawVideoFrame, int, int>? CursorFreeDesktopArrived;
}

/// <summary>Pump that reports when the desktop can no longer be duplicated (secure desktop, mode change).</summary>
internal interface IDesktopCaptureAccessLostSource
{
    event Action? DesktopCaptureAccessLost;
}

/// <summary>Pump that lists the attached monitors and captures the one selected.</summary>
internal interface ILabMonitorSwitchable
{
    int SelectedMonitorIndex { get; }

    IReadOnlyList<LabMonitorBounds> GetMonitors();

    bool TrySwitchMonitor(int monitorIndex);
}
