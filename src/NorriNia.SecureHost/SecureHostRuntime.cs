using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;

namespace NorriNia.SecureHost;

/// <summary>
/// SecureHost's pipe session with the agent: connect, check the server is the parent
/// agent, hello, then attach / input / stop until the agent stops it or closes the pipe.
/// </summary>
internal static class SecureHostRuntime
{
    /// <summary>
    /// Returns 0 on <c>securehost.stop</c> or when the agent closes the pipe, 1 when the peer is not
    /// the parent agent or the handshake fails. A connect timeout or a malformed frame throws.
    /// </summary>
    public static async Task<int> RunAsync(
        string pipeName,
        Guid sessionId,
        int parentPid,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A timeout throws TimeoutException, which Main turns into exit code 1.
        await pipe.ConnectAsync((int)SecureHostPipe.ConnectTimeout.TotalMilliseconds, cancellationToken)
            .ConfigureAwait(false);

        // Only the agent that launched this process may drive it. The server-PID query is a
        // kernel32 call and exists only on Windows.
        if (OperatingSystem.IsWindows()
            && (!NamedPipeServerProcessId.TryRead(pipe, out var serverPid) || serverPid != (uint)parentPid))
        {
            logger.LogError("SecureHost pipe server is not the parent agent pid {ParentPid}.", parentPid);
            return 1;
        }

        var session = new Session(pipe, sessionId, logger);
        await session.WriteAsync(
            SecureHostIpcMessageTypes.Hello,
            new SecureHostIpcPayload { SessionId = sessionId, ParentPid = parentPid },
            cancellationToken).ConfigureAwait(false);
        var ack = await SecureHostFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
        if (ack is null
            || !string.Equals(ack.Type, SecureHostIpcMessageTypes.HelloAck, StringComparison.Ordinal)
            || ack.Payload?.SessionId != sessionId)
        {
            logger.LogError("SecureHost hello_ack missing or not for session_id {SessionId}.", sessionId);
            return 1;
        }

        logger.LogInformation("SecureHost connected for session_id {SessionId}.", sessionId);
        try
        {
            return await session.ReadLoopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await session.DetachAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One connected session. The read loop (acks) and the capture loop (capture_meta) both write,
    /// so every write takes the one write lock.
    /// </summary>
    private sealed class Session(NamedPipeClientStream pipe, Guid sessionId, ILogger logger)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private SecureHostFrameSectionWriter? _writer;
        private CancellationTokenSource? _captureCts;
        private Task? _captureLoop;

        public async Task WriteAsync(string type, SecureHostIpcPayload payload, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await SecureHostFrameCodec.WriteAsync(pipe, type, payload, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task<int> ReadLoopAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                var envelope = await SecureHostFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                if (envelope is null)
                {
                    logger.LogInformation("SecureHost pipe closed by the agent.");
                    return 0;
                }

                var payload = envelope.Payload;
                if (payload is null || payload.SessionId != sessionId)
                {
                    logger.LogDebug("Ignoring SecureHost IPC type={Type}: empty or wrong session.", envelope.Type);
                    continue;
                }

                switch (envelope.Type)
                {
                    case SecureHostIpcMessageTypes.Attach:
                        await AttachAsync(payload, cancellationToken).ConfigureAwait(false);
                        break;
                    case SecureHostIpcMessageTypes.Input:
                        await InputAsync(payload, cancellationToken).ConfigureAwait(false);
                        break;
                    case SecureHostIpcMessageTypes.Stop:
                        logger.LogInformation("SecureHost stop reason={Reason}.", payload.Reason);
                        return 0;
                }
            }
        }

        /// <summary>Stops the capture loop and wipes and closes the frame section.</summary>
        public async Task DetachAsync()
        {
            if (_captureCts is not null)
            {
                _captureCts.Cancel();
                await _captureLoop!.ConfigureAwait(false);
                _captureCts.Dispose();
                _captureCts = null;
            }

            _writer?.Dispose();
            _writer = null;
        }

        private async Task AttachAsync(SecureHostIpcPayload attach, CancellationToken cancellationToken)
        {
            // A repeated attach replaces the earlier section.
            await DetachAsync().ConfigureAwait(false);
            string? reason = null;
            if (!SecureHostFrameSection.IsValidSectionName(attach.CaptureSection, sessionId))
            {
                reason = "invalid_capture_section";
            }
            else
            {
                _writer = SecureHostFrameSectionWriter.TryOpen(attach.CaptureSection!, attach.SlotBytes ?? 0);
                reason = _writer is null ? "capture_section_open_failed" : null;
            }

            var probe = _writer is null ? default : SecureHostGdiFrameCapture.TryCaptureFrame();
            if (probe.Bgra is not null)
            {
                Array.Clear(probe.Bgra);
            }

            await WriteAsync(
                SecureHostIpcMessageTypes.AttachAck,
                new SecureHostIpcPayload
                {
                    SessionId = sessionId,
                    Attached = _writer is not null,
                    CaptureProbeOk = probe.Ok,
                    CaptureWidth = probe.Ok ? probe.Width : null,
                    CaptureHeight = probe.Ok ? probe.Height : null,
                    Reason = reason,
                },
                cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "SecureHost attach attached={Attached} captureProbeOk={ProbeOk} reason={Reason}.",
                _writer is not null,
                probe.Ok,
                reason);
            if (_writer is null)
            {
                return;
            }

            var fps = Math.Clamp(attach.CaptureFpsCap ?? SecureHostFrameSection.TargetFps, 1, SecureHostFrameSection.TargetFps);
            _captureCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var writer = _writer;
            var token = _captureCts.Token;
            _captureLoop = Task.Run(() => CaptureLoopAsync(writer, fps, token));
        }

        private async Task InputAsync(SecureHostIpcPayload input, CancellationToken cancellationToken)
        {
            string? reason = null;
            var ok = SecureHostInputValidator.TryValidate(input, out var rejectReason)
                && SecureHostInputInjector.TryInject(input, out reason);
            await WriteAsync(
                SecureHostIpcMessageTypes.InputAck,
                new SecureHostIpcPayload
                {
                    SessionId = sessionId,
                    CorrId = input.CorrId,
                    Ok = ok,
                    Reason = ok ? null : reason ?? rejectReason,
                    InputKind = input.InputKind,
                },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Captures at most <paramref name="fps"/> frames a second into alternating slots and
        /// announces each published frame with <c>capture_meta</c>; a failed capture skips the tick.
        /// </summary>
        private async Task CaptureLoopAsync(SecureHostFrameSectionWriter writer, int fps, CancellationToken cancellationToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / fps));
            long seq = 0;
            try
            {
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    var frame = SecureHostGdiFrameCapture.TryCaptureFrame();
                    if (!frame.Ok || frame.Bgra is null)
                    {
                        continue;
                    }

                    try
                    {
                        // Sequence numbers start at 1; 0 marks an invalidated slot.
                        seq++;
                        var slot = (int)((seq - 1) % 2);
                        if (writer.TryWriteSlot(slot, frame.Bgra, frame.Width, frame.Height, frame.Stride, seq))
                        {
                            await WriteAsync(
                                SecureHostIpcMessageTypes.CaptureMeta,
                                new SecureHostIpcPayload
                                {
                                    SessionId = sessionId,
                                    Seq = seq,
                                    Slot = slot,
                                    Width = frame.Width,
                                    Height = frame.Height,
                                    Stride = frame.Stride,
                                    Format = SecureHostFrameSection.FormatBgra32,
                                    NativeWidth = frame.NativeWidth,
                                    NativeHeight = frame.NativeHeight,
                                },
                                cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // The managed copy of the secure desktop is not left behind in memory.
                        Array.Clear(frame.Bgra);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "SecureHost capture loop ended.");
            }
        }
    }
}
