namespace NorriNia.Core.Consent;

/// <summary>Command-line helpers for <c>--desktop-host</c>.</summary>
public static class DesktopHostLaunchArgs
{
    /// <summary>Pipe in <paramref name="pipeName"/> must match <see cref="DesktopHostPipe.PipeNameForSession"/> for the session.</summary>
    public static bool IsPipeNameBoundToSession(string? pipeName, Guid sessionId)
    {
        // A blank pipe name or an empty session id never matches, even if the built name would.
        // The comparison is ordinal, so letter case must match exactly.
        if (string.IsNullOrWhiteSpace(pipeName) || sessionId == Guid.Empty)
            return false;

        return string.Equals(
            pipeName,
            DesktopHostPipe.PipeNameForSession(sessionId),
            StringComparison.Ordinal);
    }
}
