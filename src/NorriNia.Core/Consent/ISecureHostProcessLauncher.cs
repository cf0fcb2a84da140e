namespace NorriNia.Core.Consent;

/// <summary>Starts the SecureHost process that connects back to <paramref name="pipeName"/>.</summary>
public interface ISecureHostProcessLauncher
{
    /// <summary>Returns null when the process could not be started.</summary>
    Task<LaunchedProcess?> LaunchAsync(
        string pipeName,
        Guid sessionId,
        int parentPid,
        string exePath,
        CancellationToken cancellationToken);
}
