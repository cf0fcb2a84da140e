/*
 * Represents one DesktopHost session over the server end of a named pipe, and owns both the pipe
 * and the launched host process. Each Send method builds a payload stamped with SessionId and
 * passes it to WriteAsync, which checks liveness, holds a semaphore so frames never interleave,
 * and honours both the caller's token and the bridge's own token. StartReadLoop must be called
 * before anything is received: it decodes frames on a background task, drops frames with an empty
 * or foreign session, and raises Inbound for the rest. When the loop ends for any reason, it
 * clears the alive flag and raises a final desktop.end with reason host_disconnected. DisposeAsync
 * cancels the loop and awaits it, then disposes the pipe and terminates the process.
 */
using System.IO.Pipes;
using System.Text.Json;
using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

internal sealed class PipeDesktopHostBridge : IDesktopHostBridge, IAsyncDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly LaunchedProcess _launched;
    private readonly ILogger _logger;
    /// <summary>
    /// Guards _alive and _disposed, which the read loop, the senders and disposal all touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Allows one frame write at a time so that concurrent Send calls cannot interleave bytes on
    /// the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync to stop the read loop and any write that is waiting or in
    /// progress.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _readLoop;
    /// <summary>
    /// Cleared when the read loop exits, so sends fail once the host disconnects, even before the
    /// bridge is disposed.
    /// </summary>
    private bool _alive = true;
    private bool _disposed;

    public PipeDesktopHostBridge(
        Guid sessionId,
        NamedPipeServerStream pipe,
        LaunchedProcess launched,
        ILogger logger)
    {
        SessionId = sessionId;
        _pipe = pipe;
        _launched = launched;
        _logger = logger;
    }

    internal LaunchedProcess LaunchedProcess => _launched;

    public Guid SessionId { get; }

    public bool IsAlive
    {
        get
        {
            lock (_gate)
                return _alive && !_disposed;
        }
    }

    /// <summary>
    /// Raised synchronously on the read-loop task, so a slow handler delays reading the next frame.
    /// An exception thrown by a handler ends the loop through its general catch.
    /// </summary>
    public event Action<DesktopHostInboundMessage>? Inbound;

    public void StartReadLoop()
    {
        // The task is kept so that DisposeAsync can await the loop before it disposes the pipe.
        _readLoop = Task.Run(() => ReadLoopAsync(_cts.Token));
    }

    public Task SendStartAsync(
        Guid deviceId,
        IReadOnlyList<LabIceServerOptions> iceServers,
        IReadOnlyList<string> scopes,
        string? videoCodec,
        CancellationToken cancellationToken,
        int? monitorIndex = null)
    {
        // ICE servers are copied into the IPC type, an empty scope list is sent as null, and a
        // blank codec is sent as null while any other codec is trimmed.
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            DeviceId = deviceId,
            IceServers = iceServers.Select(s => new DesktopHostIceServerIpc
            {
                Urls = s.Urls,
                Username = s.Username,
                Credential = s.Credential,
            }).ToList(),
            Scopes = scopes is { Count: > 0 } ? scopes.ToList() : null,
            VideoCodec = string.IsNullOrWhiteSpace(videoCodec) ? null : videoCodec.Trim(),
            MonitorIndex = monitorIndex,
        };
        return WriteAsync("desktop.start", payload, cancellationToken);
    }

    public Task SendRefreshIceAsync(IReadOnlyList<LabIceServerOptions> iceServers, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            IceServers = iceServers.Select(s => new DesktopHostIceServerIpc
            {
                Urls = s.Urls,
                Username = s.Username,
                Credential = s.Credential,
            }).ToList(),
        };
        return WriteAsync("desktop.refresh_ice", payload, cancellationToken);
    }

    public Task SendAnswerAsync(string sdp, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload { SessionId = SessionId, Sdp = sdp };
        return WriteAsync("desktop.answer", payload, cancellationToken);
    }

    public Task SendIceAsync(string candidate, string? sdpMid, int? sdpMLineIndex, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            Candidate = candidate,
            SdpMid = sdpMid,
            SdpMlineIndex = sdpMLineIndex,
        };
        return WriteAsync("desktop.ice", payload, cancellationToken);
    }

    public Task SendEndAsync(string reason, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload { SessionId = SessionId, Reason = reason };
        return WriteAsync("desktop.end", payload, cancellationToken);
    }

    public Task SendSwitchMonitorAsync(int monitorIndex, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            MonitorIndex = monitorIndex,
        };
        return WriteAsync("desktop.switch_monitor", payload, cancellationToken);
    }

    public Task SendSecureHostStateAsync(
        bool attached,
        CancellationToken cancellationToken,
        string? captureSection = null,
        int? slotBytes = null,
        bool? captureProbeOk = null)
    {
        // Capture details are sent only when attached is true. When it is false they are sent as
        // null whatever the arguments are.
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            SecureHostAttached = attached,
            CaptureSection = attached ? captureSection : null,
            SlotBytes = attached ? slotBytes : null,
            CaptureProbeOk = attached ? captureProbeOk : null,
        };
        return WriteAsync("desktop.securehost_state", payload, cancellationToken);
    }

    public Task SendSecureHostCaptureMetaAsync(SecureHostIpcPayload meta, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(meta);
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            Seq = meta.Seq,
            Slot = meta.Slot,
            Width = meta.Width,
            Height = meta.Height,
            Stride = meta.Stride,
            Format = meta.Format,
            NativeWidth = meta.NativeWidth,
            NativeHeight = meta.NativeHeight,
        };
        return WriteAsync("desktop.securehost_capture", payload, cancellationToken);
    }

    public Task SendInputAckAsync(
        long corrId,
        bool ok,
        string? reason,
        string? inputKind,
        CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            CorrId = corrId,
            Ok = ok,
            Reason = reason,
            InputKind = inputKind,
        };
        return WriteAsync("desktop.input_ack", payload, cancellationToken);
    }

    public Task SendElevateResponseAsync(bool success, string? error, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            ElevateSuccess = success,
            ElevateError = error,
        };
        return WriteAsync("desktop.elevate_response", payload, cancellationToken);
    }

    /// <summary>
    /// The status travels in the Reason field.
    /// </summary>
    public Task SendSasResponseAsync(string status, CancellationToken cancellationToken)
    {
        var payload = new DesktopHostIpcPayload
        {
            SessionId = SessionId,
            Reason = status,
        };
        return WriteAsync("desktop.sas_response", payload, cancellationToken);
    }

    /// <summary>
    /// Disposal happens once under _gate. Each later step swallows its own exceptions so that the
    /// remaining cleanup still runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _alive = false;
        }

        try { _cts.Cancel(); } catch { }

        if (_readLoop is not null)
        {
            // The loop is awaited before the pipe is disposed so that it stops reading first. Its
            // finally block still raises the final desktop.end during disposal.
            try { await _readLoop.ConfigureAwait(false); } catch { }
        }

        try { await _pipe.DisposeAsync().ConfigureAwait(false); } catch { }

        try { _launched.Terminate(1); } catch { }
        try { _launched.Dispose(); } catch { }
        _writeLock.Dispose();
        _cts.Dispose();
    }

    private async Task WriteAsync(string type, DesktopHostIpcPayload payload, CancellationToken cancellationToken)
    {
        // A bridge that is disconnected but not yet disposed also throws ObjectDisposedException
        // here.
        lock (_gate)
        {
            if (_disposed || !_alive)
                throw new ObjectDisposedException(nameof(PipeDesktopHostBridge));
        }

        // Either the caller's token or disposal can abort both the wait for the semaphore and the
        // write itself.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        await _writeLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            await DesktopHostFrameCodec.WriteAsync(_pipe, type, payload, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null result means the host closed the pipe cleanly at a frame boundary, which
                // ends the loop.
                var envelope = await DesktopHostFrameCodec.ReadAsync(_pipe, cancellationToken).ConfigureAwait(false);
                if (envelope is null)
                    break;

                var payload = envelope.Payload;
                if (payload is null)
                {
                    _logger.LogWarning(
                        "DesktopHost IPC missing payload type={Type} session_id {SessionId}.",
                        envelope.Type,
                        SessionId);
                    continue;
                }

                // Frames with an empty or different session id are dropped with a debug log and
                // never reach Inbound.
                if (payload.SessionId == Guid.Empty || payload.SessionId != SessionId)
                {
                    _logger.LogDebug(
                        "Ignoring DesktopHost IPC type={Type}: empty or wrong session.",
                        envelope.Type);
                    continue;
                }

                // Forwarded frames pass false for the flag argument; the synthetic message raised
                // in finally passes true.
                Inbound?.Invoke(new DesktopHostInboundMessage(
                    envelope.Type,
                    SessionId,
                    payload.Sdp,
                    payload.Candidate,
                    payload.SdpMid,
                    payload.SdpMlineIndex,
                    payload.Reason,
                    false,
                    payload.InputKind,
                    payload.AbsX,
                    payload.AbsY,
                    payload.Button,
                    payload.Down,
                    payload.CorrId,
                    payload.ElevateUsername,
                    payload.ElevateDomain,
                    payload.ElevatePassword));

                // When the host sends desktop.end, subscribers receive that message and then also
                // the synthetic desktop.end from finally.
                if (string.Equals(envelope.Type, "desktop.end", StringComparison.Ordinal))
                    break;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DesktopHost IPC read loop ended for session_id {SessionId}.", SessionId);
        }
        finally
        {
            // The flag is cleared before the final event so that handlers already see IsAlive as
            // false.
            lock (_gate)
                _alive = false;

            Inbound?.Invoke(new DesktopHostInboundMessage(
                "desktop.end",
                SessionId,
                null,
                null,
                null,
                null,
                "host_disconnected",
                true,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null));
        }
    }
}
