/*
 * Runs the secure host as a console process. It creates a console logger unless the caller
 * supplies a factory, parses and checks the arguments, then hands the pipe, session and parent pid
 * to SecureHostRuntime with a token that Ctrl+C cancels. Argument problems exit with 2 (unparsed),
 * 3 (pipe not tied to the session) or 4 (non-positive parent pid); cancellation exits with 0, and
 * any other exception is logged and exits with 1.
 */
using Microsoft.Extensions.Logging;
using NorriNia.Core.Consent;
namespace NorriNia.SecureHost;

public static class SecureHostMain
{
    public static async Task<int> RunAsync(string[] args,
        ILoggerFactory? customLoggerFactory = null)
    {
        // Fallback for standalone execution
        var defaultFactory = customLoggerFactory == null ? LoggerFactory.Create(b => b
            .AddSimpleConsole(o =>
            {
                o.SingleLine = true;
                o.TimestampFormat = "HH:mm:ss ";
            })
            .SetMinimumLevel(LogLevel.Information)) : null;

        try
        {
            var factory = customLoggerFactory ?? defaultFactory!;
            var logger = factory.CreateLogger("SecureHost");

            var parsed = SecureHostArgParser.Parse(args);
            if (parsed is null)
            {
                Console.Error.WriteLine(
                    "NorriNia.SecureHost\n" +
                    "Usage: --pipe NorriNia.SecureHost.{sessionId:N} --session-id {guid} --parent-pid {pid}\n" +
                    "Launched by the Agent Service after Remote Assist consent Accepted + secure_desktop.");
                return 2;
            }

            // The pipe name has to match the one derived from the session id, as the usage text
            // shows, before anything else runs.
            if (!SecureHostLaunchArgs.IsPipeNameBoundToSession(parsed.PipeName, parsed.SessionId))
            {
                Console.Error.WriteLine("NorriNia.SecureHost: --pipe must equal NorriNia.SecureHost.{sessionId:N}.");
                return 3;
            }

            if (parsed.ParentPid <= 0)
            {
                Console.Error.WriteLine("NorriNia.SecureHost: --parent-pid must be a positive integer.");
                return 4;
            }
            using var cts = new CancellationTokenSource();
            ConsoleCancelEventHandler onCancelKey = (_, e) =>
            {
                // Setting Cancel stops Ctrl+C from ending the process at once, so shutdown goes
                // through the token and the run returns 0.
                e.Cancel = true;
                cts.Cancel();
            };
            Console.CancelKeyPress += onCancelKey;
            try
            {
                return await SecureHostRuntime
                    .RunAsync(parsed.PipeName, parsed.SessionId, parsed.ParentPid, logger, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException that escapes the run counts as a clean stop.
                return 0;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SecureHost failed.");
                return 1;
            }
            finally
            {
                // Unsubscribed before the token source is disposed, so a later Ctrl+C in an
                // embedding host is not turned into a cancel of a disposed source.
                Console.CancelKeyPress -= onCancelKey;
            }
        }
        finally
        {
            defaultFactory?.Dispose();
        }
    }
}
