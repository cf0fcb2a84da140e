namespace NorriNia.Core.Consent;

/// <summary>
/// Launch-argument checks for the secure-host helper (pipe naming).
/// </summary>
public static class SecureHostLaunchArgs
{
    public static bool IsPipeNameBoundToSession(string? pipeName, Guid sessionId)
    {
        // An empty session id is refused even if the name would match its formatted form.
        if (string.IsNullOrWhiteSpace(pipeName) || sessionId == Guid.Empty)
        {
            return false;
        }

        // Ordinal comparison against the exact per-session name; case or format variants of the id
        // do not match.
        return string.Equals(pipeName, SecureHostPipe.PipeNameForSession(sessionId), StringComparison.Ordinal);
    }
}
