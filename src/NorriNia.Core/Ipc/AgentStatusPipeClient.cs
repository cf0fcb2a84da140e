using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorriNia.Core.Ipc;

/// <summary>
/// Named-pipe client: the Tray listens to the service's status push. A background loop connects,
/// raises <see cref="StatusReceived"/> for every pushed snapshot, and after a lost or failed
/// connection raises Connected false once and tries again. Events come from a pool thread.
/// </summary>
public sealed class AgentStatusPipeClient : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly TimeSpan _reconnectDelay;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public AgentStatusPipeClient(ILogger? logger = null)
        : this(AgentStatusPipe.PipeName, AgentStatusPipe.ReconnectDelay, logger)
    {
    }

    internal AgentStatusPipeClient(string pipeName, TimeSpan reconnectDelay, ILogger? logger = null)
    {
        _pipeName = pipeName;
        _reconnectDelay = reconnectDelay;
        _logger = logger ?? NullLogger.Instance;
    }

    public event EventHandler<AgentStatusReceivedEventArgs>? StatusReceived;

    /// <summary>Starts the connect-and-read loop; a second call does nothing.</summary>
    public void Start()
    {
        _loop ??= Task.Run(() => RunAsync(_stop.Token));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _stop.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Null until the first outcome, so the first failed connect is reported too, but a run
        // of failed retries only once.
        bool? connected = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = await PipeFrameIo.ConnectAsync(_pipeName, AgentStatusPipe.ConnectTimeout, ct)
                    .ConfigureAwait(false);
                _logger.LogInformation("Connected to agent status pipe {PipeName}.", _pipeName);
                // A clean end of stream (null) means the service closed the pipe.
                while (await AgentStatusFrameCodec.ReadAsync(pipe, ct).ConfigureAwait(false) is { } envelope)
                {
                    connected = true;
                    StatusReceived?.Invoke(this, new AgentStatusReceivedEventArgs(true, envelope.Payload));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Agent status pipe unavailable.");
            }

            if (connected != false)
            {
                connected = false;
                StatusReceived?.Invoke(this, new AgentStatusReceivedEventArgs(false, null));
            }

            try
            {
                await Task.Delay(_reconnectDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
