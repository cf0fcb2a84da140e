using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Starts DesktopHost as the user logged on at the active console, on that user's default desktop
/// and with the user's environment. Needs the agent's SYSTEM service.
/// </summary>
public sealed class DesktopHostProcessLauncher : IDesktopHostProcessLauncher
{
    public const string ExecutableName = "NorriNia.DesktopHost.exe";
    private const string UserDesktop = @"winsta0\default";

    private readonly ILogger _logger;

    public DesktopHostProcessLauncher(ILogger<DesktopHostProcessLauncher> logger)
    {
        _logger = logger;
    }

    /// <summary>DesktopHost ships next to the agent's binaries.</summary>
    public static string ResolveDesktopHostExecutablePath() =>
        Path.Combine(AppContext.BaseDirectory, ExecutableName);

    public Task<LaunchedProcess?> LaunchAsync(
        string pipeName,
        Guid sessionId,
        string exePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(WtsNative.TryLaunchInConsoleSession(
            WtsNative.QueryUserPrimaryToken,
            exePath,
            $"--pipe {pipeName} --session-id {sessionId:D}",
            UserDesktop,
            userEnvironment: true,
            _logger,
            "DesktopHost",
            sessionId));
    }
}
