using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NorriNia.Core.Consent;
using NorriNia.DesktopHost;
using NorriNia.DesktopHost.Capture;

// `--check-media` runs the media self-test (FFmpeg natives, H.264 encode and decode, MfHw probe)
// and exits with its code.
if (args.Contains("--check-media", StringComparer.OrdinalIgnoreCase))
{
    using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole());
    return LabMediaSelfTest.Run(loggerFactory.CreateLogger("DesktopHost"));
}

// Pipe mode, started by the agent's service in the user's session:
// --pipe NorriNia.DesktopHost.{sessionId:N} --session-id {guid}.
string? pipeName = null;
var sessionId = Guid.Empty;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--pipe")
    {
        pipeName = args[i + 1];
    }
    else if (args[i] != "--session-id" || !Guid.TryParse(args[i + 1], out sessionId))
    {
        pipeName = null;
        break;
    }
}

if (args.Length != 4 || pipeName is null || sessionId == Guid.Empty)
{
    Console.Error.WriteLine(
        "Usage: NorriNia.DesktopHost --pipe NorriNia.DesktopHost.{sessionId:N} --session-id {guid}\n" +
        "       NorriNia.DesktopHost --check-media");
    // Exit codes: 2 bad arguments, 3 pipe not bound to the session, 4 session 0, 1 runtime failure.
    return 2;
}

if (!DesktopHostLaunchArgs.IsPipeNameBoundToSession(pipeName, sessionId))
{
    Console.Error.WriteLine("NorriNia.DesktopHost: --pipe must equal NorriNia.DesktopHost.{sessionId:N}.");
    return 3;
}

if (DesktopHostStartupGuard.IsForbiddenSessionZero((uint)Process.GetCurrentProcess().SessionId))
{
    Console.Error.WriteLine("NorriNia.DesktopHost: refusing to run in session 0.");
    return DesktopHostStartupGuard.ExitCodeSessionZero;
}

using var hostLoggerFactory = LoggerFactory.Create(builder => builder
    .AddSimpleConsole(o =>
    {
        o.SingleLine = true;
        o.TimestampFormat = "HH:mm:ss ";
    })
    .SetMinimumLevel(LogLevel.Information));
var logger = hostLoggerFactory.CreateLogger("DesktopHost");
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Ctrl+C ends the session cleanly with exit code 0.
    e.Cancel = true;
    cts.Cancel();
};

try
{
    return await DesktopHostRuntime.RunAsync(pipeName, sessionId, hostLoggerFactory, cts.Token).ConfigureAwait(false);
}
catch (OperationCanceledException) when (cts.IsCancellationRequested)
{
    return 0;
}
catch (Exception ex)
{
    // Includes the pipe connect timeout, which is a cancellation too but not the user's.
    logger.LogError(ex, "DesktopHost failed.");
    return 1;
}
