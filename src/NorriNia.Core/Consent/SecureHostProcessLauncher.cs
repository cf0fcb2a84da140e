using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Starts SecureHost as SYSTEM in the active console session on the Winlogon (secure) desktop, so it
/// can capture and drive UAC and the sign-in screen. Needs the agent's SYSTEM service.
/// </summary>
public sealed class SecureHostProcessLauncher : ISecureHostProcessLauncher
{
    public const string ExecutableName = "NorriNia.SecureHost.exe";
    private const string SecureDesktop = @"winsta0\Winlogon";

    private readonly ILogger _logger;

    public SecureHostProcessLauncher(ILogger<SecureHostProcessLauncher> logger)
    {
        _logger = logger;
    }

    /// <summary>SecureHost ships next to the agent's binaries.</summary>
    public static string ResolveSecureHostExecutablePath() =>
        Path.Combine(AppContext.BaseDirectory, ExecutableName);

    public Task<LaunchedProcess?> LaunchAsync(
        string pipeName,
        Guid sessionId,
        int parentPid,
        string exePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(WtsNative.TryLaunchInConsoleSession(
            WtsNative.DuplicateOwnTokenIntoSession,
            exePath,
            $"--pipe {pipeName} --session-id {sessionId:D} --parent-pid {parentPid}",
            SecureDesktop,
            userEnvironment: false,
            _logger,
            "SecureHost",
            sessionId));
    }
}
