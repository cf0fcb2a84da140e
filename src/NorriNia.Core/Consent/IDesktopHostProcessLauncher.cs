namespace NorriNia.Core.Consent;

/// <summary>Starts the DesktopHost process that connects back to <paramref name="pipeName"/>.</summary>
public interface IDesktopHostProcessLauncher
{
    /// <summary>Returns null when the process could not be started.</summary>
    Task<LaunchedProcess?> LaunchAsync(string pipeName, Guid sessionId, string exePath, CancellationToken cancellationToken);
}
