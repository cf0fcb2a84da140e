namespace NorriNia.DesktopHost.Capture;

/// <summary>Phase of the async MFT pump. Idle is the default and accepts input (the sync MFT never streams).</summary>
internal enum MfHwAsyncPumpPhase
{
    Idle = 0,
    Streaming,
    Draining,
    Stopped,
    Fatal,
}
