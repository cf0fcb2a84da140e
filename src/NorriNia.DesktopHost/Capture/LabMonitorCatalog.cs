namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Pure monitor ordering / selection helper for lab capture (unit-testable; no Win32).
/// </summary>
internal static class LabMonitorCatalog
{
    public const int MaxMonitors = 4;

    /// <summary>
    /// Returns up to <paramref name="maxCount"/> monitors: primary first, then by Left, then Top.
    /// Indexes are re-assigned contiguously from 0.
    /// </summary>
    public static IReadOnlyList<LabMonitorBounds> SelectOrdered(
        IEnumerable<LabMonitorBounds> raw,
        int maxCount = MaxMonitors)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // A zero or negative maxCount gives an empty list rather than an error.
        if (maxCount < 1)
        {
            return Array.Empty<LabMonitorBounds>();
        }

        // Callers cannot exceed MaxMonitors even with a larger maxCount.
        var cap = Math.Min(maxCount, MaxMonitors);
        return raw
            .Where(m => m.Width >= 1 && m.Height >= 1)
            .OrderByDescending(m => m.IsPrimary)
            .ThenBy(m => m.Left)
            .ThenBy(m => m.Top)
            .Take(cap)
            .Select((m, i) => m with { Index = i })
            .ToList();
    }

    public static bool IsValidIndex(int index, int count)
    {
        // A count above MaxMonitors makes every index invalid, even in-range ones.
        return count > 0 && index >= 0 && index < count && count <= MaxMonitors;
    }

    public static bool IsInLabRange(int index)
    {
        return index is >= 0 and < MaxMonitors;
    }
}
