namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// One network feedback reading; LossFraction is a fraction, so 0.05 means 5 percent.
/// </summary>
internal readonly record struct NetworkFeedbackSample(
    NetworkFeedbackSource Source,
    int RecvBps,
    double LossFraction,
    int RttMs,
    int QueueMs);

internal readonly record struct AdaptiveQualityTarget(
    int TargetBps,
    int MaxBps,
    int TargetFps,
    int MaxWidth);
