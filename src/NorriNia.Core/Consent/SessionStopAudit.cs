using System.Globalization;
using System.IO;

namespace NorriNia.Core.Consent;

/// <summary>
/// Agent-side session stop audit: appends one line per stop event to
/// <c>session-stop.log</c>.
/// </summary>
public static class SessionStopAudit
{
    public const string SourceUserStop = "securehost.user_stop";
    public const string ReasonLocalIndication = "local_indication";
    public const string ResultRequested = "requested";
    public const string ResultSent = "sent";
    public const string ResultWriteFailed = "write_failed";
    public const string ResultReceived = "received";
    public const string ResultLocalEnd = "local_end";

    /// <summary>
    /// Serialises appends within this process so lines from concurrent stops are not interleaved.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Overrides the default log directory for tests. Null restores the production default
    /// (CommonApplicationData/OBVAZA/RemoteAssist/logs).
    /// </summary>
    internal static string? OverrideLogDirectory { get; set; }

    public static string ResolveDefaultLogPath()
    {
        var directory = OverrideLogDirectory;
        // A blank override counts as unset, so tests cannot point the log at an empty path.
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBVAZA", "RemoteAssist", "logs");
        }

        return Path.Combine(directory, "session-stop.log");
    }

    /// <summary>
    /// Appends one stop record. Never throws: missing fields skip the write and every
    /// write failure is swallowed, so a clean stop never turns into an exception at the
    /// exit path it is observing.
    /// </summary>
    public static void TryAppend(Guid sessionId, string source, string reason, string result)
    {
        // Incomplete records are dropped silently, keeping the no-throw guarantee.
        if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(source)
            || string.IsNullOrWhiteSpace(reason) || string.IsNullOrWhiteSpace(result))
        {
            return;
        }

        // The line and path are built outside the lock so the lock covers only file IO.
        var line = FormatLine(DateTimeOffset.Now, sessionId, source, reason, result);
        var path = ResolveDefaultLogPath();
        lock (Gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Directory is created on each append so the first stop works on a fresh
                    // machine.
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort corroboration: never fail the exit path it is observing.
            }
            catch (IOException)
            {
                // Best-effort corroboration: never fail the exit path it is observing.
            }
            catch (Exception)
            {
                // Catch-all swallows stray failure modes to preserve the no-throw guarantee.
            }
        }
    }

    public static void TryAppendUserStop(Guid sessionId, string result)
    {
        TryAppend(sessionId, SourceUserStop, ReasonLocalIndication, result);
    }

    internal static string FormatLine(
        DateTimeOffset timestamp,
        Guid sessionId,
        string source,
        string reason,
        string result)
    {
        // ISO-8601 round-trip timestamp first; it carries the local offset.
        return $"{timestamp:o} session_id={sessionId.ToString("D", CultureInfo.InvariantCulture)} source={source} reason={reason} result={result}";
    }
}
