namespace NorriNia.DesktopHost;

/// <summary>Ochrana: nesmí běžet v session 0 (aplikační proces).</summary>
internal static class DesktopHostStartupGuard
{
    /// <summary>
    /// Fixed value the supervising service reads to recognise a session 0 refusal; keep it stable.
    /// </summary>
    public const int ExitCodeSessionZero = 4;

    /// <summary>Session 0 = doména služby; aplikační proces JE pro zachycení surface.</summary>
    public static bool IsForbiddenSessionZero(uint wtsSessionId) => wtsSessionId == 0;
}
