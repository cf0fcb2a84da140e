/*
 * Produces a summary of pending Windows updates by querying the Windows Update Agent through
 * late-bound COM on a thread-pool thread. ScanAsync checks the platform and hands off to ScanCore.
 * ScanCore searches for updates that are not installed and not hidden, and it tallies every result
 * by the label Classify picks. It keeps details only for the first MaxUpdateTitles entries. Reboot
 * state comes from the SystemInfo COM object, or from PendingRebootProbe when that object is
 * absent or throws. Cancellation is checked between COM calls and once per update, not inside any
 * single call.
 */
using System.Runtime.Versioning;
using NorriNia.Core.Metrics;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Scans pending Windows Update installs using the inbox Microsoft.Update.Session COM API.
/// The scan runs on a worker thread so the caller is not blocked by the COM calls.
/// </summary>
public sealed class ComWindowsUpdateScanner : IWindowsUpdateScanner
{
    /// <summary>
    /// Caps the detail list only; PendingCount and the critical and security tallies still cover
    /// every update.
    /// </summary>
    public const int MaxUpdateTitles = 50;

    public Task<WindowsUpdateScanSummary> ScanAsync(CancellationToken cancellationToken)
    {
        // The exception is thrown synchronously to the caller rather than returned as a faulted
        // task.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Update COM is only available on Windows.");
        }

        // Passing the token to Task.Run means an already cancelled token yields a cancelled task
        // without starting the scan.
        return Task.Run(() => ScanCore(cancellationToken), cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private static WindowsUpdateScanSummary ScanCore(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Microsoft.Update.Session ProgID is unavailable.");
        dynamic session = Activator.CreateInstance(sessionType)
            ?? throw new InvalidOperationException("Failed to create Microsoft.Update.Session.");

        dynamic searcher = session.CreateUpdateSearcher();
        cancellationToken.ThrowIfCancellationRequested();

        // Search blocks until the agent finishes, so a cancellation requested during it is noticed
        // only at the next check.
        dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");
        cancellationToken.ThrowIfCancellationRequested();

        dynamic updates = result.Updates;
        int pendingCount = (int)updates.Count;
        int criticalCount = 0;
        int securityCount = 0;
        // Capacity is the smaller of pending count and cap; for example, 3 pending reserves 3 and
        // 200 pending reserves 50.
        var items = new List<WindowsUpdateScanItem>(Math.Min(pendingCount, MaxUpdateTitles));

        for (int i = 0; i < pendingCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic update = updates.Item(i);
            string classification = Classify(update);
            if (string.Equals(classification, "Critical", StringComparison.Ordinal))
            {
                criticalCount++;
            }
            else if (string.Equals(classification, "Security", StringComparison.Ordinal))
            {
                securityCount++;
            }

            // Classification and counting happen before this check, so updates past the cap still
            // reach the tallies.
            if (items.Count >= MaxUpdateTitles)
            {
                continue;
            }

            string title;
            try
            {
                title = (string)update.Title;
            }
            catch
            {
                title = "(untitled)";
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                title = "(untitled)";
            }

            long? sizeBytes = null;
            try
            {
                // The range check before narrowing keeps the cast within long. A negative value,
                // an out-of-range value or a failed read leaves SizeBytes null.
                decimal maxDownloadSize = (decimal)update.MaxDownloadSize;
                if (maxDownloadSize >= 0 && maxDownloadSize <= long.MaxValue)
                {
                    sizeBytes = (long)maxDownloadSize;
                }
            }
            catch
            {
                // MaxDownloadSize may be unavailable for some update types.
            }

            // Titles over 512 characters are cut to their first 512. The KB is taken from the full
            // title, so a KB beyond the cut is still reported.
            items.Add(new WindowsUpdateScanItem
            {
                Title = title.Length > 512 ? title[..512] : title,
                Kb = TryExtractKb(title),
                Classification = classification,
                SizeBytes = sizeBytes
            });
        }

        bool pendingReboot;
        try
        {
            var systemInfoType = Type.GetTypeFromProgID("Microsoft.Update.SystemInfo");
            if (systemInfoType is not null)
            {
                dynamic systemInfo = Activator.CreateInstance(systemInfoType)!;
                pendingReboot = (bool)systemInfo.RebootRequired;
            }
            else
            {
                pendingReboot = PendingRebootProbe.IsPendingReboot();
            }
        }
        catch
        {
            // Any failure creating SystemInfo or reading RebootRequired, including a failed cast,
            // falls back to the probe.
            pendingReboot = PendingRebootProbe.IsPendingReboot();
        }

        return new WindowsUpdateScanSummary
        {
            ScannedAt = DateTimeOffset.UtcNow,
            PendingCount = pendingCount,
            PendingReboot = pendingReboot,
            CriticalCount = criticalCount,
            SecurityCount = securityCount,
            Updates = items
        };
    }

    /// <summary>
    /// Returns one label with precedence Critical, Security, Important, Other, whatever the
    /// category order. For example, "Security Updates" plus "Critical Updates" gives Critical. A
    /// failure on the collection gives Other, and a failure on one name treats it as empty.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string Classify(dynamic update)
    {
        try
        {
            dynamic categories = update.Categories;
            int count = (int)categories.Count;
            bool hasCritical = false;
            bool hasSecurity = false;
            bool hasImportant = false;
            for (int c = 0; c < count; c++)
            {
                dynamic category = categories.Item(c);
                string name;
                try
                {
                    name = (string)category.Name;
                }
                catch
                {
                    name = string.Empty;
                }

                // Matching is case-insensitive substring, and each name sets at most one flag,
                // tested in this order.
                if (name.Contains("Critical", StringComparison.OrdinalIgnoreCase))
                {
                    hasCritical = true;
                }
                else if (name.Contains("Security", StringComparison.OrdinalIgnoreCase))
                {
                    hasSecurity = true;
                }
                else if (name.Contains("Important", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Update Rollups", StringComparison.OrdinalIgnoreCase))
                {
                    hasImportant = true;
                }
            }

            if (hasCritical)
            {
                return "Critical";
            }

            if (hasSecurity)
            {
                return "Security";
            }

            if (hasImportant)
            {
                return "Important";
            }
        }
        catch
        {
            // Fall through to Other if categories are missing.
        }

        return "Other";
    }

    /// <summary>
    /// Only the first "KB" occurrence is examined. "Update (kb5034441)" gives "KB5034441", while
    /// "KBx then KB123" gives null even though a later match has digits.
    /// </summary>
    private static string? TryExtractKb(string title)
    {
        int index = title.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
        // Null when "KB" is absent or ends the title, so nothing could follow it.
        if (index < 0 || index + 2 >= title.Length)
        {
            return null;
        }

        int start = index;
        int end = index + 2;
        while (end < title.Length && char.IsDigit(title[end]))
        {
            end++;
        }

        // No digit directly after "KB" means no number to report.
        if (end == start + 2)
        {
            return null;
        }

        return title[start..end].ToUpperInvariant();
    }
}
