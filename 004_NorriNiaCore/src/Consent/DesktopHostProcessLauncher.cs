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
        if (WtsNative.TryGetActiveConsoleSessionId() is not { } console)
        {
            _logger.LogWarning("DesktopHost launch skipped for session_id {SessionId}: no console session.", sessionId);
            return Task.FromResult<LaunchedProcess?>(null);
        }

        nint token = 0;
        try
        {
            token = WtsNative.QueryUserPrimaryToken(console);
            var launched = WtsNative.CreateProcessAsUser(
                token,
                exePath,
                $"--pipe {pipeName} --session-id {sessionId:D}",
                UserDesktop,
                userEnvironment: true);
            return Task.FromResult<LaunchedProcess?>(launched);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DesktopHost launch failed for session_id {SessionId}.", sessionId);
            return Task.FromResult<LaunchedProcess?>(null);
        }
        finally
        {
            if (token != 0)
            {
                WtsNative.CloseToken(token);
            }
        }
    }
}
