/*
 * Decides when the host may send refinement snapshots of the desktop surface over a WebRTC data
 * channel, and streams them. Each frame passes through OnCursorFreeDesktopFrame, which checks
 * native eligibility and the secure-host route and then asks SurfaceStateTracker whether content
 * changed or has been quiet long enough to arm a snapshot. A change sends a snapshot cancel and an
 * invalidate, while an armed snapshot is encoded by RgbSnapshotEncoder and sent from one
 * background loop. Sending needs an open channel and a handshake in both directions: the host
 * sends caps on open, answers the peer's caps with an ack, and waits for the peer's ack. All
 * mutable fields are read and written under _gate, and a channel reattach, a geometry change or a
 * secure-route change bumps the tracker epoch.
 */
using Microsoft.Extensions.Logging;
using NorriNia.Contracts.Ipc;
using NorriNia.DesktopHost.Capture;
using SIPSorcery.Net;

namespace NorriNia.DesktopHost.Rgb;

/// <summary>
/// H.264 coexistence gates for the refinement lifecycle.
/// Native eligibility = visible frame matches native size; soft-scale fallback does not qualify.
/// </summary>
internal sealed class RgbRefinementHostController : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below; network sends and tracker calls happen outside it.
    /// </summary>
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly SurfaceStateTracker _tracker;

    private RTCDataChannel? _channel;
    private bool _channelOpen;
    private bool _peerCaps;
    private bool _peerCapsAck;
    private bool _nativeEligible;
    private bool _secureHostActive;
    /// <summary>
    /// Rough count of recently sent bytes, used as backpressure: each sent message adds its length
    /// and a delayed task subtracts it about 20 ms later.
    /// </summary>
    private int _bufferedApprox;
    /// <summary>
    /// Id of the snapshot being sent; while it is set, StartSendSnapshot starts no other snapshot.
    /// </summary>
    private uint? _inflightSnapshotId;
    private CancellationTokenSource? _sendCts;
    private Task? _sendTask;
    private bool _disposed;

    public RgbRefinementHostController(ILogger logger, TimeSpan? quiescence = null)
    {
        _logger = logger;
        _tracker = new SurfaceStateTracker(quiescence);
    }

    internal SurfaceStateTracker Tracker => _tracker;

    /// <summary>
    /// True only with the channel open, both handshake directions done, a native-eligible frame and
    /// no secure-host route.
    /// </summary>
    internal bool IsActive
    {
        get
        {
            lock (_gate)
            {
                return _channelOpen && _peerCaps && _peerCapsAck
                    && _nativeEligible && !_secureHostActive;
            }
        }
    }

    public void AttachDataChannel(RTCDataChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // CancelAndInvalidate runs before the swap, so its cancel and invalidate go out on the
        // previous channel, and only if that channel is still marked open.
        ObjectDisposedException.ThrowIf(_disposed, this);

        CancelSendLoop();
        CancelAndInvalidate("dc_reattach");

        RTCDataChannel? previous;
        lock (_gate)
        {
            // Checked again under the lock because DisposeAsync may have run since the first
            // check.
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _channel;
            _channel = channel;
            _channelOpen = false;
            _peerCaps = false;
            _peerCapsAck = false;
            _bufferedApprox = 0;
            _inflightSnapshotId = null;
        }

        // Handlers are detached only from a different previous channel; errors from detaching are
        // swallowed.
        if (previous is not null && !ReferenceEquals(previous, channel))
        {
            try
            {
                previous.onopen -= OnChannelOpen;
                previous.onmessage -= OnChannelMessage;
                previous.onclose -= OnChannelClose;
            }
            catch
            {
            }
        }

        channel.onopen += OnChannelOpen;
        channel.onmessage += OnChannelMessage;
        channel.onclose += OnChannelClose;
        // The new epoch clears the tracked surface, so the first frame on the new channel starts a
        // fresh quiescence period.
        _tracker.BumpEpoch();
    }

    /// <summary>Test hook: simulate PeerConnection datachannel re-attach without network.</summary>
    internal void SimulateDataChannelReattach()
    {
        // Runs the same cancel, invalidate and epoch steps as AttachDataChannel, but keeps the
        // current channel and handshake flags.
        ObjectDisposedException.ThrowIf(_disposed, this);
        CancelSendLoop();
        CancelAndInvalidate("dc_reattach");
        _tracker.BumpEpoch();
    }

    /// <summary>
    /// Optional lab/native path feed (visible frame = native composition).
    /// Soft-scale long-edge fallback never qualifies for native eligibility.
    /// </summary>
    public void OnCursorFreeDesktopFrame(LabRawVideoFrame frame, int nativeWidth, int nativeHeight)
    {
        if (_disposed)
        {
            return;
        }

        // The flag is stored even while the secure-host route is active, so it always reflects the
        // latest frame.
        var eligible = IsNativeEligible(frame.Width, frame.Height, nativeWidth, nativeHeight);
        bool wasEligible;
        bool secureHost;
        lock (_gate)
        {
            wasEligible = _nativeEligible;
            _nativeEligible = eligible;
            secureHost = _secureHostActive;
        }

        // Frames are not fed to the tracker while ineligible or on the secure-host route; only the
        // change from eligible to ineligible sends a cancel and invalidate, so later ineligible
        // frames send nothing.
        if (secureHost || !eligible)
        {
            if (wasEligible && !eligible)
            {
                CancelAndInvalidate("native_gate");
            }
            return;
        }

        // While inactive, frames are not observed, so a change during that time shows up as a
        // change on the next observed frame.
        if (!IsActive)
        {
            return;
        }

        // ObserveFrame returns false with contentChanged set when the size or pixels differ from
        // the last frame; the resulting invalidate carries the tracker's new epoch or revision.
        if (!_tracker.ObserveFrame(frame.Bgra, frame.Width, frame.Height, out var contentChanged))
        {
            if (contentChanged)
            {
                CancelAndInvalidate("content_change");
            }
            return;
        }

        if (contentChanged)
        {
            CancelAndInvalidate("content_change");
            return;
        }

        // Fails when the arm was cleared between the two calls, for example by a concurrent
        // CancelAndInvalidate.
        if (!_tracker.TryTakeSnapshot(out var snapshot))
        {
            return;
        }

        StartSendSnapshot(snapshot);
    }

    /// <summary>
    /// Acts only on a real transition of the flag.
    /// </summary>
    public void OnSecureHostRouteChanged(bool secureHostActive)
    {
        bool changed;
        lock (_gate)
        {
            changed = _secureHostActive != secureHostActive;
            _secureHostActive = secureHostActive;
        }
        if (!changed)
        {
            return;
        }

        // Entering the route bumps the epoch first, so the cancel and invalidate carry the new
        // epoch.
        if (secureHostActive)
        {
            _tracker.BumpEpoch();
            CancelAndInvalidate("securehost_route");
        }
        else
        {
            // Leaving the route sends only an invalidate: StartSendSnapshot refuses while the
            // route is active, and entering it already cleared any snapshot in flight.
            _tracker.BumpEpoch();
            TrySendInvalidate();
        }
    }

    public void OnMonitorOrGeometryChanged()
    {
        // The epoch is bumped before the invalidate, so the invalidate names the new epoch.
        _tracker.BumpEpoch();
        CancelAndInvalidate("geometry");
    }

    /// <summary>
    /// Idempotent: only the first call cancels the send loop and later calls return at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            _disposed = true;
        }

        CancelSendLoop();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Sends the host's caps; the peer's caps and its ack of ours arrive through OnChannelMessage.
    /// </summary>
    private void OnChannelOpen()
    {
        lock (_gate)
        {
            _channelOpen = true;
        }
        TrySendCaps();
        _logger.LogInformation(
            "RGB refinement DC open label={Label} streamId={StreamId}.",
            RgbRefinementWire.Label,
            RgbRefinementWire.NegotiatedStreamId);
    }

    /// <summary>
    /// The handshake resets, so after a reopen caps must be exchanged in both directions again
    /// before sending resumes.
    /// </summary>
    private void OnChannelClose()
    {
        lock (_gate)
        {
            _channelOpen = false;
            _peerCaps = false;
            _peerCapsAck = false;
        }
        CancelSendLoop();
    }

    /// <summary>
    /// Drops empty, oversized and unparsable payloads; only caps and caps-ack messages whose
    /// MaxTileEdge equals ours change state, and every other message type is ignored.
    /// </summary>
    private void OnChannelMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data)
    {
        RgbRefinementMessage parsed = default;
        try
        {
            if (data is null
                || data.Length == 0
                || data.Length > RgbRefinementWire.MaxAppMessageBytes
                || !RgbRefinementWire.TryParse(data, out parsed))
            {
                return;
            }

            // Receiving the peer's caps is answered with an ack; the host still waits for the
            // peer's ack of its own caps before it becomes active.
            if (parsed.Type == RgbRefinementWire.TypeCaps
                && parsed.MaxTileEdge == RgbRefinementWire.MaxTileEdge)
            {
                lock (_gate)
                {
                    _peerCaps = true;
                }
                TrySendCapsAck();
                return;
            }

            if (parsed.Type == RgbRefinementWire.TypeCapsAck
                && parsed.MaxTileEdge == RgbRefinementWire.MaxTileEdge)
            {
                lock (_gate)
                {
                    _peerCapsAck = true;
                }
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "RGB refinement DC handler threw (payload not logged).");
        }
    }

    private void TrySendCaps()
    {
        // The stack buffer is copied to an array because TrySendRaw takes a byte array; if the
        // message cannot be written, nothing is sent.
        Span<byte> caps = stackalloc byte[RgbRefinementWire.CapsMessageBytes];
        if (!RgbRefinementWire.TryWriteCaps(caps, _tracker.Epoch, _tracker.Revision, out _))
        {
            return;
        }
        TrySendRaw(caps.ToArray());
    }

    private void TrySendCapsAck()
    {
        Span<byte> ack = stackalloc byte[RgbRefinementWire.CapsMessageBytes];
        if (!RgbRefinementWire.TryWriteCapsAck(ack, _tracker.Epoch, _tracker.Revision, out _))
        {
            return;
        }
        TrySendRaw(ack.ToArray());
    }

    private void TrySendInvalidate()
    {
        Span<byte> inv = stackalloc byte[RgbRefinementWire.CommonHeaderBytes];
        if (!RgbRefinementWire.TryWriteInvalidate(inv, _tracker.Epoch, _tracker.Revision, out _))
        {
            return;
        }
        TrySendRaw(inv.ToArray());
    }

    /// <summary>
    /// Ends any snapshot in progress and tells the peer its tiles are stale: a cancel for the
    /// in-flight id, if any, then an invalidate.
    /// </summary>
    private void CancelAndInvalidate(string reason)
    {
        uint? inflight;
        lock (_gate)
        {
            // The in-flight id is read here because CancelSendLoop clears it, and without it the
            // cancel could not name the snapshot.
            inflight = _inflightSnapshotId;
            _inflightSnapshotId = null;
            _bufferedApprox = 0;
        }
        CancelSendLoop();
        // Clearing the arm lets unchanged content arm a new snapshot once the quiescence period
        // has passed again.
        _tracker.ClearArm();

        if (inflight is uint id)
        {
            Span<byte> cancel = stackalloc byte[RgbRefinementWire.SnapshotEndBytes];
            // The cancel carries the tracker's current epoch and revision, which may already be
            // newer than the cancelled snapshot's.
            if (RgbRefinementWire.TryWriteSnapshotCancel(
                cancel, _tracker.Epoch, _tracker.Revision, id, out _))
            {
                TrySendRaw(cancel.ToArray());
            }
        }

        TrySendInvalidate();
    }

    /// <summary>
    /// Reserves the in-flight slot under the lock so only one snapshot is sent at a time.
    /// </summary>
    private void StartSendSnapshot(RgbSurfaceSnapshot snapshot)
    {
        lock (_gate)
        {
            if (_inflightSnapshotId.HasValue || !IsActiveUnlocked())
            {
                return;
            }
            _inflightSnapshotId = snapshot.SnapshotId;
        }

        // CancelSendLoop clears _inflightSnapshotId, which is why the id is set again in the next
        // lock.
        CancelSendLoop();
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            _inflightSnapshotId = snapshot.SnapshotId;
            _sendCts = cts;
            // CancellationToken.None makes sure the task starts, so the loop and its finally block
            // always run and cancellation is seen only through cts.
            _sendTask = Task.Run(() => SendSnapshotLoopAsync(snapshot, cts.Token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Encodes the whole snapshot first, then sends its messages in order, stopping on
    /// cancellation, deactivation, a send failure, or when the tracker's epoch or revision no
    /// longer match the snapshot.
    /// </summary>
    private async Task SendSnapshotLoopAsync(RgbSurfaceSnapshot snapshot, CancellationToken cancellationToken)
    {
        IReadOnlyList<byte[]> messages;
        try
        {
            messages = RgbSnapshotEncoder.EncodeSnapshot(snapshot);
            if (messages.Count == 0)
            {
                return;
            }

            foreach (var msg in messages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (snapshot.Epoch != _tracker.Epoch || snapshot.Revision != _tracker.Revision)
                {
                    return;
                }

                // Polls every 5 ms until the message fits the budget; for example, with a budget B
                // and messages of B/2 bytes, the third message waits until the first one's 20 ms
                // release.
                while (!cancellationToken.IsCancellationRequested)
                {
                    lock (_gate)
                    {
                        if (!IsActiveUnlocked())
                        {
                            return;
                        }
                        if (_bufferedApprox + msg.Length <= RgbRefinementWire.MaxBufferedSendBytes)
                        {
                            break;
                        }
                    }

                    await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                }

                // A failed send ends the loop, and no snapshot end message is sent afterwards.
                if (!TrySendRaw(msg))
                {
                    return;
                }

                lock (_gate)
                {
                    _bufferedApprox = Math.Max(0, _bufferedApprox + msg.Length);
                }

                // The budget is released on a fixed 20 ms timer and is not read from the channel's
                // own buffered amount.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(20, CancellationToken.None).ConfigureAwait(false);
                        lock (_gate)
                        {
                            _bufferedApprox = Math.Max(0, _bufferedApprox - msg.Length);
                        }
                    }
                    catch
                    {
                    }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "RGB refinement snapshot send failed (payload not logged).");
        }
        finally
        {
            lock (_gate)
            {
                // The id is cleared only if it still names this snapshot, so a newer snapshot's
                // reservation is kept.
                if (_inflightSnapshotId == snapshot.SnapshotId)
                {
                    _inflightSnapshotId = null;
                }
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate; unlike IsActive it also requires the controller not to be disposed.
    /// </summary>
    private bool IsActiveUnlocked() =>
        _channelOpen && _peerCaps && _peerCapsAck && _nativeEligible && !_secureHostActive && !_disposed;

    /// <summary>
    /// Reads the channel under the lock but sends outside it; empty or oversized payloads are
    /// rejected, and send errors are logged and reported as false.
    /// </summary>
    private bool TrySendRaw(byte[] payload)
    {
        RTCDataChannel? channel;
        lock (_gate)
        {
            if (_disposed || !_channelOpen)
            {
                return false;
            }
            channel = _channel;
        }

        if (channel is null || payload.Length == 0 || payload.Length > RgbRefinementWire.MaxAppMessageBytes)
        {
            return false;
        }

        try
        {
            channel.send(payload, 0, payload.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "RGB refinement DC send failed.");
            return false;
        }
    }

    /// <summary>
    /// Detaches the token source under the lock, then cancels and disposes it outside; it does not
    /// wait for the loop, which stops at its next cancellation check.
    /// </summary>
    private void CancelSendLoop()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _sendCts;
            _sendCts = null;
            _sendTask = null;
            _inflightSnapshotId = null;
            _bufferedApprox = 0;
        }

        try
        {
            cts?.Cancel();
        }
        catch
        {
        }

        cts?.Dispose();
    }

    /// <summary>
    /// Eligible only when soft-scaling is at its absolute maximum, both sizes are at least 2x2, and
    /// the sizes match exactly: 1920x1080 visible against 1920x1080 native is eligible, while
    /// 1280x720 against 1920x1080 is not.
    /// </summary>
    internal static bool IsNativeEligible(int visibleW, int visibleH, int nativeW, int nativeH)
    {
        if (CaptureSoftScale.EffectiveMaxWidth != CaptureSoftScale.AbsoluteMaxWidth)
        {
            return false;
        }
        if (nativeW < 2 || nativeH < 2 || visibleW < 2 || visibleH < 2)
        {
            return false;
        }
        return visibleW == nativeW && visibleH == nativeH;
    }
}
