namespace NorriNia.DesktopHost.Capture;

/// <summary>Where a network feedback reading comes from.</summary>
internal enum NetworkFeedbackSource
{
    /// <summary>The viewer's own report over the data channel (loss, receive rate, queue).</summary>
    ViewerReport,

    /// <summary>An RTCP receiver report (loss only); used while viewer reports are stale.</summary>
    ReceiverReport,
}
