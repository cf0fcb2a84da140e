using System.IO;

namespace NorriNia.Core.Consent;

/// <summary>
/// Agent-side consent audit: appends one line per unattended-access setting change to
/// <c>consent-audit.log</c>, beside <c>session-stop.log</c>.
/// </summary>
public static class ConsentAudit
{
    /// <summary>
    /// Serialises appends within this process so lines from concurrent changes are not interleaved.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Overrides the default log directory for tests. Null restores the production default,
    /// the directory of <see cref="SessionStopAudit.ResolveDefaultLogPath"/>.
    /// </summary>
    internal static string? OverrideLogDirectory { get; set; }

    public static string ResolveDefaultLogPath()
    {
        var directory = OverrideLogDirectory;
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Path.GetDirectoryName(SessionStopAudit.ResolveDefaultLogPath())!;
        }

        return Path.Combine(directory, "consent-audit.log");
    }

    /// <summary>
    /// Appends one setting-change record. Never throws: false means the line was not written.
    /// </summary>
    public static bool TryAppendSettingChange(bool enabled, string changedBy)
    {
        if (string.IsNullOrWhiteSpace(changedBy))
        {
            return false;
        }

        var line = $"{DateTimeOffset.Now:o} setting=unattended_access enabled={(enabled ? "true" : "false")} changed_by={changedBy}";
        var path = ResolveDefaultLogPath();
        lock (Gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(path, line + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                // Best-effort: the flag itself already changed.
                return false;
            }
        }
    }
}
