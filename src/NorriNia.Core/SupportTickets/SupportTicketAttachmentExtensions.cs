namespace NorriNia.Core.SupportTickets;

/// <summary>
/// File-name extensions a support-ticket attachment may have: the Tray's screenshots are PNG, other
/// files come from a short allow-list.
/// </summary>
public static class SupportTicketAttachmentExtensions
{
    private static readonly HashSet<string> FileExtensions = new(StringComparer.Ordinal)
    {
        ".png", ".jpg", ".jpeg", ".txt", ".log", ".pdf",
    };

    /// <summary>
    /// Trimmed, lowercase, with a leading dot: "PNG" and ".png " both give ".png"; blank gives "".
    /// </summary>
    public static string NormalizeExtension(string? extension)
    {
        var e = (extension ?? string.Empty).Trim().ToLowerInvariant();
        if (e.Length == 0)
            return string.Empty;
        return e[0] == '.' ? e : "." + e;
    }

    public static bool IsAllowedScreenshotExtension(string? extension) =>
        string.Equals(NormalizeExtension(extension), ".png", StringComparison.Ordinal);

    public static bool IsAllowedFileExtension(string? extension) =>
        FileExtensions.Contains(NormalizeExtension(extension));
}
