namespace NorriNia.Core.Jobs;

/// <summary>
/// Result of one Windows Update scan; the counts cover every pending update, Updates at most
/// <see cref="ComWindowsUpdateScanner.MaxUpdateTitles"/> of them.
/// </summary>
public sealed class WindowsUpdateScanSummary
{
    public DateTimeOffset ScannedAt { get; init; }

    public int PendingCount { get; init; }

    public bool PendingReboot { get; init; }

    public int CriticalCount { get; init; }

    public int SecurityCount { get; init; }

    public IReadOnlyList<WindowsUpdateScanItem> Updates { get; init; } = Array.Empty<WindowsUpdateScanItem>();
}

/// <summary>One pending update.</summary>
public sealed class WindowsUpdateScanItem
{
    public required string Title { get; init; }

    public string? Kb { get; init; }

    public required string Classification { get; init; }

    public long? SizeBytes { get; init; }
}
