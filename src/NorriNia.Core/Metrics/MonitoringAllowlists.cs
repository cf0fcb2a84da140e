/*
 * Holds the fixed limits and allowlists used by the monitoring collectors. These decide which
 * services are read, which channel, provider and event-ID combinations are queried, and how many
 * samples and events go in one batch. The class also decides how event messages are redacted and
 * shortened before they enter a payload. Everything is static, so editing a list here changes what
 * every collector reports.
 */
namespace NorriNia.Core.Metrics;

/// <summary>
/// Endast godkända tjänster, eventprovider/ID och storlekstak.
/// Inga fria query-strängar från server.
/// </summary>
public static class MonitoringAllowlists
{
    /// <summary>
    /// MonitoringEventsCollector.Collect compares EventRules.Length with MaxEventRules and returns
    /// no events at all when the list exceeds it; the list below holds exactly 20 rules, so adding
    /// one more without raising this limit silences event collection. MaxEventsPerBatch caps both
    /// events read and events returned per batch.
    /// </summary>
    public const int MaxEventRules = 20;
    public const int MaxEventMessageChars = 256;
    public const int MaxEventsPerBatch = 20;

    /// <summary>Reconnect replay window (max samples per batch).</summary>
    public const int ReconnectMaxSamples = 5;

    /// <summary>Normal heartbeat flush size.</summary>
    public const int HeartbeatMaxSamples = 1;

    /// <summary>Redacts and truncates to ≤256 chars before any wire use.</summary>
    public static string TruncateEventMessage(string? message)
    {
        // Null or empty input yields an empty string, never null.
        if (string.IsNullOrEmpty(message))
            return string.Empty;
        // Redaction runs on the whole trimmed text before cutting, so a secret crossing the
        // 256-char boundary is already masked; a 300-char result keeps only its first 256 chars.
        var trimmed = RedactSecrets(message.Trim());
        if (trimmed.Length <= MaxEventMessageChars)
            return trimmed;
        return trimmed[..MaxEventMessageChars];
    }

    /// <summary>
    /// Conservative, best-effort redaction for event messages.
    /// </summary>
    internal static string RedactSecrets(string message)
    {
        // Keyword pairs such as "token: abc123" or "password=x" become "token=***" and
        // "password=***": the keyword is kept, and the separator and value are replaced.
        var redacted = System.Text.RegularExpressions.Regex.Replace(
            message,
            @"(?i)(password|passwd|pwd|token|secret|api[_-]?key|bearer)\s*[:=]\s*\S+",
            "$1=***",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(?i)([a-z]:\\users\\)[^\\\s]+",
            "$1***",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        redacted = System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"(?i)(\\\\users\\)[^\\\s]+",
            "$1***",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return redacted;
    }

    /// <summary>Required + optional service names only (case-insensitive on wire).</summary>
    public static readonly string[] RequiredServices =
    [
        "WinDefend",
        "wuauserv",
        "EventLog",
        "Spooler",
    ];

    /// <summary>
    /// Optional services are left out of the batch when they cannot be read, while each required
    /// service always produces a row.
    /// </summary>
    public static readonly string[] OptionalServices =
    [
        "MphSvc",
    ];

    /// <summary>Event channel + provider + ID allowlist (max <see cref="MaxEventRules"/>).</summary>
    public static readonly MonitoringEventRule[] EventRules =
    [
        new("System", "EventLog", 6008),
        new("System", "EventLog", 6005),
        new("System", "Microsoft-Windows-Kernel-Power", 41),
        new("System", "User32", 1074),
        new("System", "Service Control Manager", 7031),
        new("System", "Service Control Manager", 7034),
        new("System", "Microsoft-Windows-WindowsUpdateClient", 19),
        new("System", "Microsoft-Windows-WindowsUpdateClient", 20),
        new("System", "Microsoft-Windows-WindowsUpdateClient", 25),
        new("Microsoft-Windows-Windows Defender/Operational", "Microsoft-Windows-Windows Defender", 1006),
        new("Microsoft-Windows-Windows Defender/Operational", "Microsoft-Windows-Windows Defender", 1116),
        new("Microsoft-Windows-Windows Defender/Operational", "Microsoft-Windows-Windows Defender", 1117),
        new("Microsoft-Windows-Windows Defender/Operational", "Microsoft-Windows-Windows Defender", 5001),
        new("Application", "Application Error", 1000),
        new("Application", "Application Hang", 1002),
        new("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001),
        new("System", "Microsoft-Windows-Resource-Exhaustion-Detector", 2004),
        new("Application", "RasClient", 20227),
        new("Application", "RasClient", 20226),
        new("Application", "RasClient", 20268),
    ];
}

/// <summary>One allowlisted Windows event provider + channel + event ID.</summary>
public readonly record struct MonitoringEventRule(string Channel, string Provider, int EventId);
