using System.IO.Pipes;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Ipc;

/// <summary>
/// The accept loop of <see cref="UnattendedAccessPipeServer.RunAsync"/> for the other service-side
/// pipes: the first instance squats the name, one idle instance always waits while another serves,
/// every instance carries <see cref="UnattendedAccessPipeServer.BuildPipeSecurity"/>'s DACL, and a
/// dropped or malformed client is contained to its connection.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AclPipeServerLoop
{
    /// <param name="concurrent">
    /// True for long-lived connections (the status push): each client is served in its own task
    /// while the loop accepts the next. False serves one client at a time.
    /// </param>
    public static async Task RunAsync(
        string pipeName,
        int maxInstances,
        int maxFrameBytes,
        bool concurrent,
        Func<NamedPipeServerStream, CancellationToken, Task> serveClient,
        ILogger logger,
        CancellationToken stoppingToken)
    {
        NamedPipeServerStream? next = null;
        bool listeningLogged = false;

        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = next ?? CreateServerStream(pipeName, maxInstances, maxFrameBytes, firstInstance: true);
                next = null;
                if (!listeningLogged)
                {
                    logger.LogInformation("Pipe listening on {PipeName}.", pipeName);
                    listeningLogged = true;
                }

                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                next = CreateServerStream(pipeName, maxInstances, maxFrameBytes, firstInstance: false);

                if (concurrent)
                {
                    // The detached task owns the instance from here and disposes it.
                    _ = ServeDetachedAsync(pipe, pipeName, serveClient, logger, stoppingToken);
                    pipe = null;
                }
                else
                {
                    await serveClient(pipe, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
            {
                logger.LogDebug(ex, "Pipe {PipeName} client dropped.", pipeName);
            }
            catch (Exception ex)
            {
                // A failed create / wait / swap must not end the loop: back off and rebuild.
                logger.LogWarning(ex, "Pipe {PipeName} accept/serve failed; retrying.", pipeName);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
            }
            finally
            {
                pipe?.Dispose();
            }
        }

        next?.Dispose();
    }

    private static async Task ServeDetachedAsync(
        NamedPipeServerStream pipe,
        string pipeName,
        Func<NamedPipeServerStream, CancellationToken, Task> serveClient,
        ILogger logger,
        CancellationToken stoppingToken)
    {
        try
        {
            await serveClient(pipe, stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Pipe {PipeName} client dropped.", pipeName);
        }
        finally
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static NamedPipeServerStream CreateServerStream(string pipeName, int maxInstances, int maxFrameBytes, bool firstInstance)
    {
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxInstances,
            PipeTransmissionMode.Byte,
            firstInstance ? PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance : PipeOptions.Asynchronous,
            4 + maxFrameBytes,
            4 + maxFrameBytes,
            UnattendedAccessPipeServer.BuildPipeSecurity(),
            HandleInheritability.None);
    }
}
