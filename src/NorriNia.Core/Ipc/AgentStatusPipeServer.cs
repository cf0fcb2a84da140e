using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Ipc;

/// <summary>
/// SYSTEM-hosted status push for the Tray: each connected client gets the current snapshot at
/// once and again after every <see cref="IAgentStatusPublisher.Changed"/>. Read-only: the client
/// never writes, so anything read from it means it has gone.
/// </summary>
public sealed class AgentStatusPipeServer
{
    private readonly IAgentStatusPublisher _publisher;
    private readonly ILogger _logger;

    public AgentStatusPipeServer(IAgentStatusPublisher publisher, ILogger logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    /// <summary>
    /// Accept loop with the unattended-access DACL; one Tray per signed-in user may listen at once.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task RunAsync(CancellationToken stoppingToken) =>
        AclPipeServerLoop.RunAsync(
            AgentStatusPipe.PipeName,
            System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
            AgentStatusPipe.MaxFrameBytes,
            concurrent: true,
            ServeClientAsync,
            _logger,
            stoppingToken);

    /// <summary>
    /// Serves one connected client until it closes its end or the token is cancelled.
    /// </summary>
    public async Task ServeClientAsync(Stream pipe, CancellationToken ct)
    {
        // One pending signal is enough: every push sends the latest snapshot, so changes that
        // arrive while a write is under way are coalesced.
        var changed = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
        EventHandler onChanged = (_, _) => changed.Writer.TryWrite(true);
        _publisher.Changed += onChanged;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            Task<int> closed = pipe.ReadAsync(new byte[1], linked.Token).AsTask();
            await AgentStatusFrameCodec.WriteAsync(pipe, _publisher.Current, linked.Token).ConfigureAwait(false);
            while (true)
            {
                Task<bool> signal = changed.Reader.WaitToReadAsync(linked.Token).AsTask();
                if (await Task.WhenAny(signal, closed).ConfigureAwait(false) == closed)
                {
                    _logger.LogDebug("Agent status client closed the pipe.");
                    return;
                }

                await signal.ConfigureAwait(false);
                changed.Reader.TryRead(out _);
                await AgentStatusFrameCodec.WriteAsync(pipe, _publisher.Current, linked.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            _publisher.Changed -= onChanged;
            // Ends the pending read that watched for the client going away.
            linked.Cancel();
        }
    }
}
