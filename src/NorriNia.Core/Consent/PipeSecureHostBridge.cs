/*
 * Runs one SecureHost session over an accepted named pipe. SendAttachAsync creates a shared frame
 * section, sends securehost.attach and waits for attach_ack; after that, TrySendInputAsync
 * forwards validated input and waits for the input_ack with the matching corr id. ReadLoopAsync is
 * the only reader of inbound frames. It completes those waits, raises CaptureMetaReceived and
 * LocalUserStopRequested, and on exit marks the bridge dead and raises Disconnected once. All
 * mutable state is guarded by _gate, and outbound frames are serialized through _writeLock.
 * StopAsync and DisposeAsync send securehost.stop, wait for or terminate the process and wipe the
 * section; disposal then cancels _cts, drains the read loop and releases the pipe and process
 * handle.
 */
using System.IO.Pipes;
using System.Security.Principal;
using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Production <see cref="ISecureHostBridge"/> backed by a pipe accepted from the launched SecureHost process.
/// </summary>
/// <remarks>
/// <para>
/// Wire format and validation live in <see cref="SecureHostFrameCodec"/> / <see cref="SecureHostIpcValidator"/>.
/// Reads are pumped on a background loop; wrong-session frames are ignored (never routed); malformed frames fail closed.
/// <c>securehost.user_stop</c> surfaces a local Stop indication to the owning intent (CC must not act on it).
/// </para>
/// <para>Threading: read loop + serialized writer per pipe instance (<see cref="SemaphoreSlim"/>).</para>
/// <para>Cancellation: ensured setup cooperates with <paramref name="cancellationToken"/>.</para>
/// </remarks>
internal sealed class PipeSecureHostBridge : ISecureHostBridge, IAsyncDisposable
{
    /// <summary>
    /// Shared by the read loop and the writers: only ReadLoopAsync reads from it, and writes go
    /// only through WriteAsync under _writeLock.
    /// </summary>
    private readonly NamedPipeServerStream _pipe;
    /// <summary>
    /// Process handle the stop path waits on or terminates; DisposeAsync releases it after the stop
    /// has run.
    /// </summary>
    private readonly LaunchedProcess _launched;
    private readonly ILogger _logger;
    /// <summary>
    /// Called on each SendAttachAsync to get the interactive user SID for the frame section ACL; it
    /// may return null.
    /// </summary>
    private readonly Func<SecurityIdentifier?> _interactiveUserSid;
    /// <summary>
    /// One-slot semaphore, so at most one frame is being written to the pipe at a time even when
    /// attach, input and stop overlap.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeAsync. It is linked into every write and ack wait so they end when
    /// the bridge is torn down.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards the flags, pending completion sources and _frameSection; C# forbids await inside a
    /// lock, so it is never held across one.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Set by StartReadLoop and stays null if the loop is never started. DisposeAsync awaits it
    /// after cancelling _cts.
    /// </summary>
    private Task? _readLoop;
    private bool _disposed;
    /// <summary>
    /// Starts true and only ever becomes false: at stop, at disposal, or when the read loop exits.
    /// </summary>
    private bool _alive = true;
    private bool _attached;
    /// <summary>
    /// Null unless an attach_ack with attached=true has been applied.
    /// </summary>
    private bool? _captureProbeOk;
    /// <summary>
    /// Set on the first StopCoreAsync, so a StopAsync followed by DisposeAsync writes
    /// securehost.stop only once.
    /// </summary>
    private bool _stopSent;
    /// <summary>
    /// Completion source of the attach now waiting for attach_ack. The read loop takes and clears
    /// it; a timed-out attach clears it only while it is still its own.
    /// </summary>
    private TaskCompletionSource<bool>? _attachAckTcs;
    /// <summary>
    /// Latches the first securehost.user_stop so LocalUserStopRequested fires once per bridge.
    /// </summary>
    private bool _userStopFired;
    /// <summary>
    /// 0 until Disconnected has been raised, then 1; switched with Interlocked.Exchange.
    /// </summary>
    private int _disconnectedRaised;
    /// <summary>
    /// Replaced on every SendAttachAsync and nulled by DisposeFrameSectionUnlocked; null means no
    /// shared section exists.
    /// </summary>
    private SecureHostFrameSectionOwner? _frameSection;

    public PipeSecureHostBridge(
        Guid sessionId,
        NamedPipeServerStream pipe,
        LaunchedProcess launched,
        ILogger logger,
        Func<SecurityIdentifier?>? interactiveUserSid = null,
        IUnattendedAccessPolicy? unattended = null)
    {
        SessionId = sessionId;
        _pipe = pipe;
        _launched = launched;
        _logger = logger;
        // Without an injected provider, the SID is fetched from WtsNative.TryGetActiveUserSid on
        // each attach, not once here.
        _interactiveUserSid = interactiveUserSid ?? (() => WtsNative.TryGetActiveUserSid());
        // A missing policy falls back to DisabledUnattendedAccessPolicy.Instance, which later
        // feeds the section ACL decision at attach.
        _unattended = unattended ?? DisabledUnattendedAccessPolicy.Instance;
    }

    /// <summary>Launch receipt for diagnostics / tests (not a frame payload).</summary>
    internal LaunchedProcess LaunchedProcess => _launched;

    public Guid SessionId { get; }

    /// <summary>
    /// Raised once on the read loop when <c>securehost.user_stop</c> is received. May be null.
    /// </summary>
    public event Action? LocalUserStopRequested;

    /// <summary>Raised on SecureHost capture_meta frame (shm notify-only; not a CC pixel path).</summary>
    public event Action<SecureHostIpcPayload>? CaptureMetaReceived;

    /// <summary>Unexpected pipe loss / malformed IPC (read loop). Routing should tear down as SecureHostDisconnected.</summary>
    public event Action? Disconnected;

    /// <summary>Named CaptureSection while attached (CC/assist may open; SecureHost is sole shm writer).</summary>
    public string? CaptureSectionName
    {
        get
        {
            lock (_gate)
            {
                // Null before the first attach and after any wipe, because the name is read from
                // the current section.
                return _frameSection?.Name;
            }
        }
    }

    /// <summary>Fixed slot budget for the negotiated CaptureSection (0 until first attach creates shm).</summary>
    public int SlotBytes
    {
        get
        {
            lock (_gate)
            {
                return _frameSection?.SlotBytes ?? 0;
            }
        }
    }

    public bool IsAlive
    {
        get
        {
            lock (_gate)
            {
                return _alive && !_disposed;
            }
        }
    }

    public bool IsAttached
    {
        get
        {
            lock (_gate)
            {
                // All three flags must hold, so a dead or disposed bridge never reports attached
                // even if the last ack said attached=true.
                return _attached && _alive && !_disposed;
            }
        }
    }

    /// <summary>Startup DXGI probe from last successful attach_ack (null if not attached).</summary>
    public bool? CaptureProbeOk
    {
        get
        {
            lock (_gate)
            {
                return _attached && _alive && !_disposed ? _captureProbeOk : null;
            }
        }
    }

    /// <summary>
    /// Starts the background read loop that validates and dispatches inbound IPC frames.
    /// Call after the pipe is accepted and attach succeeds.
    /// </summary>
    public void StartReadLoop() => _readLoop = Task.Run(() => ReadLoopAsync(_cts.Token));

    /// <summary>
    /// Sends <c>securehost.attach</c>, allocates the fixed frame section, and awaits <c>securehost.attach_ack</c> within budget.
    /// </summary>
    /// <exception cref="OperationCanceledException">No attach_ack within <see cref="SecureHostPipe.AttachAckTimeout"/>.</exception>
    public async Task SendAttachAsync(CancellationToken cancellationToken)
    {
        // Captured under the lock so the timeout path can tell whether _frameSection and
        // _attachAckTcs still belong to this call.
        SecureHostFrameSectionOwner section;
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PipeSecureHostBridge));
            }

            // Any section from an earlier attach is wiped and released before a new one is
            // created, so the bridge holds at most one section.
            DisposeFrameSectionUnlocked();
            var sessionSid = _interactiveUserSid();
            // Sized at MaxSlotBytes. The ACL comes from the interactive user SID and from whether
            // the unattended policy allows a system-only ACL for that SID.
            var created = SecureHostFrameSectionOwner.TryCreate(
                SessionId,
                SecureHostFrameSection.MaxSlotBytes,
                sessionSid,
                out var createReason,
                UnattendedConsoleSession.AllowSystemOnlyAcl(sessionSid, _unattended));
            // Creation failure throws before anything is written to the pipe, and _frameSection
            // stays null.
            if (created is null)
            {
                _logger.LogWarning(
                    "SecureHost frame section create failed for session_id {SessionId} reason={Reason} (fail-closed).",
                    SessionId,
                    createReason);
                throw new InvalidOperationException("securehost_frame_section_create_failed:" + createReason);
            }

            section = created;
            _frameSection = section;
            // RunContinuationsAsynchronously keeps the awaiting attach code off the read loop
            // thread when the loop completes this source.
            tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _attachAckTcs = tcs;
            // Attach state stays reset until the read loop applies the new ack, so IsAttached
            // reads false for the whole handshake.
            _attached = false;
            _captureProbeOk = null;
        }

        // Advertises the section name, slot size and frame rate cap. The write happens outside the
        // lock and is serialized by _writeLock.
        await WriteAsync(
            "securehost.attach",
            new SecureHostIpcPayload
            {
                SessionId = SessionId,
                CaptureSection = section.Name,
                SlotBytes = section.SlotBytes,
                CaptureFpsCap = SecureHostFrameSection.TargetFps,
            },
            cancellationToken).ConfigureAwait(false);

        // The ack wait ends on the caller's token, on disposal through _cts, or after
        // AttachAckTimeout, whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        linked.CancelAfter(SecureHostPipe.AttachAckTimeout);
        try
        {
            // Any of those cancellations turns the pending source into a cancelled task, so the
            // await throws OperationCanceledException instead of hanging. Disposing the
            // registration detaches the callback once the wait ends.
            await using (linked.Token.Register(() => tcs.TrySetCanceled(linked.Token)))
            {
                // The result is the attached flag the read loop copied from attach_ack; only
                // ReadLoopAsync completes this source with a value.
                var ok = await tcs.Task.ConfigureAwait(false);
                if (!ok)
                {
                    // The read loop also wipes on attached=false; whichever of the two runs second
                    // finds _frameSection null and does nothing.
                    WipeFrameSection();
                    _logger.LogWarning(
                        "SecureHost attach failed for session_id {SessionId}; IsAttached=false.",
                        SessionId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // Only this call's own source is cleared, so a newer attach keeps waiting on its
                // own.
                if (ReferenceEquals(_attachAckTcs, tcs))
                {
                    _attachAckTcs = null;
                }

                // Likewise the attach state and the section are cleared only while the section is
                // still this call's own; a newer attach's are left intact.
                if (ReferenceEquals(_frameSection, section))
                {
                    _attached = false;
                    _captureProbeOk = null;
                    DisposeFrameSectionUnlocked();
                }
            }

            _logger.LogWarning(
                "SecureHost attach_ack timeout for session_id {SessionId}; IsAttached=false.",
                SessionId);
            // Rethrown after the cleanup, so callers see both timeout and caller cancellation as
            // OperationCanceledException.
            throw;
        }
    }

    /// <summary>
    /// Completion source of the one input now waiting for input_ack; each newer input replaces it.
    /// </summary>
    private TaskCompletionSource<bool>? _inputAckTcs;
    /// <summary>
    /// The corr id the read loop must see in input_ack to complete _inputAckTcs; 0 means nothing is
    /// pending.
    /// </summary>
    private long _pendingInputCorrId;
    /// <summary>
    /// Incremented under _gate for each input, so the first input gets corr id 1.
    /// </summary>
    private long _nextInputCorrId;
    private readonly IUnattendedAccessPolicy _unattended;

    /// <summary>
    /// Sends <c>securehost.input</c> only when <see cref="IsAttached"/>, input validates, and session_id matches.
    /// </summary>
    public async Task<bool> TrySendInputAsync(
        SecureHostIpcPayload inputPayload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputPayload);
        // Validation and the session check run before any lock or write, so rejected input never
        // reaches the pipe and pending state is untouched.
        if (!SecureHostInputValidator.TryValidate(inputPayload, out var reason))
        {
            _logger.LogDebug(
                "SecureHost input rejected pre-write reason={Reason} for session_id {SessionId}.",
                reason,
                SessionId);
            return false;
        }

        if (inputPayload.SessionId != SessionId)
        {
            _logger.LogDebug(
                "SecureHost input rejected: session mismatch for session_id {SessionId}.",
                SessionId);
            return false;
        }

        // Early exit only; the same condition is checked again under the lock below because state
        // can change in between.
        if (!IsAttached)
        {
            _logger.LogDebug(
                "SecureHost input dropped: not attached for session_id {SessionId}.",
                SessionId);
            return false;
        }

        long corrId;
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            if (_disposed || !_attached || !_alive)
            {
                return false;
            }

            // Example: two inputs sent back to back get corr ids 1 and 2. The first one's source
            // is completed with false here, and a late input_ack carrying 1 no longer matches
            // _pendingInputCorrId, so it is ignored.
            _nextInputCorrId++;
            corrId = _nextInputCorrId;
            // The corr id is written into the caller's payload object itself before the frame is
            // sent.
            inputPayload.CorrId = corrId;
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var stale = _inputAckTcs;
            _inputAckTcs = tcs;
            _pendingInputCorrId = corrId;
            // The superseded waiter is released with false at once instead of running out its
            // timeout.
            stale?.TrySetResult(false);
        }

        try
        {
            await WriteAsync("securehost.input", inputPayload, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // After a failed write, the pending wait is withdrawn only if no newer input has
            // replaced it; this call's source is completed with false either way.
            ClearInputAckWait(tcs);
            _logger.LogDebug(
                ex,
                "SecureHost input write failed for session_id {SessionId} corr_id={CorrId}.",
                SessionId,
                corrId);
            return false;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        // Same three-way cancellation as attach, bounded by InputAckTimeout.
        linked.CancelAfter(SecureHostPipe.InputAckTimeout);
        try
        {
            await using (linked.Token.Register(() => tcs.TrySetCanceled(linked.Token)))
            {
                // Returns the ok flag of the matching input_ack. It returns false if a newer
                // input, read loop exit or ClearInputAckWait completed the source first.
                return await tcs.Task.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // An ack timeout leaves attach state alone; it only releases this input's wait.
            ClearInputAckWait(tcs);
            _logger.LogDebug(
                "SecureHost input_ack timeout for session_id {SessionId} corr_id={CorrId} kind={Kind}; IsAttached unchanged.",
                SessionId,
                corrId,
                inputPayload.InputKind);
            return false;
        }
    }

    /// <summary>
    /// Used by the write-failure and timeout paths. The final TrySetResult does nothing if the
    /// source was already completed elsewhere.
    /// </summary>
    private void ClearInputAckWait(TaskCompletionSource<bool> tcs)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_inputAckTcs, tcs))
            {
                _inputAckTcs = null;
                _pendingInputCorrId = 0;
            }
        }

        tcs.TrySetResult(false);
    }

    /// <summary>
    /// Called by the read loop on exit while holding _gate, so a waiting TrySendInputAsync returns
    /// false at once instead of waiting out InputAckTimeout.
    /// </summary>
    private void FailPendingInputAckUnlocked()
    {
        var tcs = _inputAckTcs;
        _inputAckTcs = null;
        _pendingInputCorrId = 0;
        tcs?.TrySetResult(false);
    }

    /// <summary>
    /// Sends <c>securehost.stop</c> best effort, then waits for SecureHost exit (or bounded terminate).
    /// CC Bridge must not TerminateProcess SecureHost.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A disposed bridge has already run the stop as part of DisposeAsync.
            if (_disposed)
            {
                return;
            }
        }

        await StopCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The stop itself, without the disposed guard, so DisposeAsync still runs it.</summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!_stopSent)
            {
                _stopSent = true;
                using var stopLinked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    _cts.Token);
                // securehost.stop gets a fixed 500 ms write budget, so a stalled pipe cannot delay
                // the wait/terminate step by more than that.
                stopLinked.CancelAfter(TimeSpan.FromMilliseconds(500));
                await WriteAsync(
                    "securehost.stop",
                    new SecureHostIpcPayload { SessionId = SessionId, Reason = "session_end" },
                    stopLinked.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A failed or timed-out stop write is only logged; the process wait and terminate
            // below still run.
            _logger.LogDebug(
                ex,
                "SecureHost Stop write failed for session_id {SessionId}; will wait/terminate.",
                SessionId);
        }

        // True when the process exited by itself before SecureHostStopHelper had to terminate it.
        var exitedBeforeTerminate = SecureHostStopHelper.WaitThenTerminate(_launched);

        _logger.LogInformation(
            "SecureHost stop for session_id {SessionId}: exitedBeforeTerminate={Exited}.",
            SessionId,
            exitedBeforeTerminate);
        // The section is wiped once the process has been dealt with; then the bridge is marked
        // dead and detached.
        WipeFrameSection();
        lock (_gate)
        {
            _alive = false;
            _attached = false;
            _captureProbeOk = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Later calls return here at once, so disposal runs only once.
            if (_disposed)
            {
                return;
            }

            // _disposed is set before the stop runs. StopCoreAsync skips StopAsync's disposed
            // guard, and WriteAsync still lets securehost.stop through after disposal.
            _disposed = true;
            _alive = false;
            _attached = false;
            _captureProbeOk = null;
        }

        try
        {
            // CancellationToken.None keeps the stop independent of any caller; the write is
            // bounded only by its 500 ms budget and _cts.
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // never fail disposal
        }

        try
        {
            // Cancelled only after the stop, because the stop write is linked to _cts and would
            // otherwise be cut short. This also ends the read loop and any attach or input wait
            // still pending.
            _cts.Cancel();
        }
        catch
        {
            // best effort
        }

        if (_readLoop is not null)
        {
            try
            {
                // The read loop, including its finally that fails pending input and raises
                // Disconnected, finishes before the pipe it reads from is disposed.
                await _readLoop.ConfigureAwait(false);
            }
            catch
            {
                // read loop observes cancellation / pipe close
            }
        }

        try
        {
            await _pipe.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // best effort
        }

        try
        {
            // Released after the stop has already waited on or terminated the process.
            _launched.Dispose();
        }
        catch
        {
            // handle may already be closed with pipe / process exit
        }

        // A second wipe covers a stop that threw before its own wipe; if the section is already
        // gone, this does nothing.
        WipeFrameSection();
        // The write lock and token source are disposed only after the stop write and the read loop
        // that use them have finished.
        _writeLock.Dispose();
        _cts.Dispose();
    }

    /// <summary>Zeroes and releases the frame CaptureSection. Safe under <c>_gate</c> from any path.</summary>
    private void WipeFrameSection()
    {
        lock (_gate)
        {
            DisposeFrameSectionUnlocked();
        }
    }

    private void DisposeFrameSectionUnlocked()
    {
        // The field is nulled before the wipe, so the section is released once even if Wipe or
        // Dispose throws.
        var section = _frameSection;
        _frameSection = null;
        if (section is null)
        {
            return;
        }

        try
        {
            // The section is zeroed before its handle is closed.
            section.Wipe();
        }
        catch
        {
            // best effort wipe before close
        }

        try
        {
            section.Dispose();
        }
        catch
        {
            // ignore
        }
    }

    private async Task WriteAsync(
        string type,
        SecureHostIpcPayload payload,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // After disposal only securehost.stop may still be written, which is what lets
            // DisposeAsync send it.
            if (_disposed && !string.Equals(type, "securehost.stop", StringComparison.Ordinal))
            {
                throw new ObjectDisposedException(nameof(PipeSecureHostBridge));
            }
        }

        // Both the lock wait and the codec write stop on the caller's token or on disposal.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        await _writeLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            await SecureHostFrameCodec.WriteAsync(_pipe, type, payload, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled write does not block later writes.
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SecureHostIpcEnvelope? envelope;
                try
                {
                    // A null envelope ends the loop normally and goes straight to the finally.
                    envelope = await SecureHostFrameCodec.ReadAsync(_pipe, cancellationToken)
                        .ConfigureAwait(false);
                    if (envelope is null)
                    {
                        break;
                    }

                    // Frames with no payload, an empty session id or another session's id are
                    // dropped without being routed and without closing the pipe.
                    if (envelope.Payload is null ||
                        envelope.Payload.SessionId == Guid.Empty ||
                        envelope.Payload.SessionId != SessionId)
                    {
                        _logger.LogDebug(
                            "Ignoring SecureHost IPC type={Type}: empty or wrong session.",
                            envelope.Type);
                        continue;
                    }

                    if (string.Equals(envelope.Type, "securehost.attach_ack", StringComparison.Ordinal))
                    {
                        // Only an explicit true counts; a missing Attached value is treated as a
                        // refusal.
                        var attached = envelope.Payload.Attached == true;
                        TaskCompletionSource<bool>? pending;
                        lock (_gate)
                        {
                            // The source is taken and cleared under the lock, so an attach timeout
                            // and this ack cannot both act on it.
                            pending = _attachAckTcs;
                            _attachAckTcs = null;
                            // An ack with no attach waiting for it (one that arrives after its
                            // attach timed out) changes no attach state.
                            if (pending is not null)
                            {
                                _attached = attached;
                                // The probe result is kept only for a successful attach.
                                _captureProbeOk = attached ? envelope.Payload.CaptureProbeOk : null;
                            }
                        }

                        // Completed outside the lock; the awaiting SendAttachAsync resumes
                        // asynchronously.
                        pending?.TrySetResult(attached);

                        if (attached)
                        {
                            _logger.LogInformation(
                                "SecureHost attach_ack attached=true for session_id {SessionId} captureProbeOk={ProbeOk} {Width}x{Height}.",
                                SessionId,
                                envelope.Payload.CaptureProbeOk,
                                envelope.Payload.CaptureWidth,
                                envelope.Payload.CaptureHeight);
                        }
                        else
                        {
                            // A refusal wipes the current section right away, fail-closed.
                            WipeFrameSection();
                            _logger.LogWarning(
                                "SecureHost attach_ack attached=false for session_id {SessionId} reason={Reason} (fail-closed).",
                                SessionId,
                                envelope.Payload.Reason);
                        }

                        continue;
                    }

                    if (string.Equals(envelope.Type, "securehost.input_ack", StringComparison.Ordinal))
                    {
                        var corrId = envelope.Payload.CorrId;
                        // As with attach, only an explicit true counts as success.
                        var ok = envelope.Payload.Ok == true;
                        TaskCompletionSource<bool>? pending = null;
                        lock (_gate)
                        {
                            // An ack completes the pending input only if its corr id equals the
                            // latest one sent; a missing or older corr id is ignored.
                            if (corrId is { } id &&
                                _inputAckTcs is not null &&
                                id == _pendingInputCorrId)
                            {
                                pending = _inputAckTcs;
                                _inputAckTcs = null;
                                _pendingInputCorrId = 0;
                            }
                        }

                        if (pending is null)
                        {
                            _logger.LogDebug(
                                "SecureHost input_ack ignored unmatched corr_id={CorrId} for session_id {SessionId}.",
                                corrId,
                                SessionId);
                            continue;
                        }

                        _logger.LogDebug(
                            "SecureHost input_ack kind={Kind} ok={Ok} reason={Reason} session_id={SessionId} corr_id={CorrId}.",
                            envelope.Payload.InputKind,
                            ok,
                            envelope.Payload.Reason,
                            SessionId,
                            corrId);
                        pending.TrySetResult(ok);
                        continue;
                    }

                    if (string.Equals(envelope.Type, "securehost.capture_meta", StringComparison.Ordinal))
                    {
                        int slotBytes;
                        lock (_gate)
                        {
                            // capture_meta is handled only while attached with a section whose
                            // slot size is above zero; otherwise the frame is skipped.
                            slotBytes = _frameSection?.SlotBytes ?? 0;
                            if (!_attached || slotBytes <= 0)
                            {
                                continue;
                            }
                        }

                        // Slot, dimensions, stride and format are checked against the current slot
                        // budget before any handler sees them.
                        if (!SecureHostFrameSection.TryValidateCaptureMeta(
                                slotBytes,
                                envelope.Payload.Slot,
                                envelope.Payload.Width,
                                envelope.Payload.Height,
                                envelope.Payload.Stride,
                                envelope.Payload.Format,
                                out var metaReason))
                        {
                            _logger.LogDebug(
                                "SecureHost capture_meta rejected reason={Reason} for session_id {SessionId}.",
                                metaReason,
                                SessionId);
                            continue;
                        }

                        _logger.LogDebug(
                            "SecureHost capture_meta seq={Seq} slot={Slot} {Width}x{Height} for session_id {SessionId}.",
                            envelope.Payload.Seq,
                            envelope.Payload.Slot,
                            envelope.Payload.Width,
                            envelope.Payload.Height,
                            SessionId);
                        try
                        {
                            // Handlers run on the read loop thread, so a slow one delays the next
                            // frame; their exceptions are logged so they cannot end the loop.
                            CaptureMetaReceived?.Invoke(envelope.Payload);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "SecureHost CaptureMetaReceived handler threw.");
                        }

                        continue;
                    }

                    if (string.Equals(envelope.Type, "securehost.user_stop", StringComparison.Ordinal))
                    {
                        var raise = false;
                        lock (_gate)
                        {
                            // user_stop frames after the first are ignored.
                            if (!_userStopFired)
                            {
                                _userStopFired = true;
                                raise = true;
                            }
                        }

                        if (!raise)
                        {
                            continue;
                        }

                        // The audit entry is appended before the event is raised.
                        SessionStopAudit.TryAppendUserStop(SessionId, "received");

                        _logger.LogInformation(
                            "SecureHost securehost.user_stop for session_id {SessionId} (local indication).",
                            SessionId);

                        try
                        {
                            // Only a local indication is raised; the bridge itself does not stop
                            // the session here.
                            LocalUserStopRequested?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "SecureHost LocalUserStopRequested handler threw.");
                        }

                        continue;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation from _cts during disposal ends the loop quietly; a cancellation
                    // without the token set falls to the generic handler below.
                    break;
                }
                catch (InvalidDataException ex)
                {
                    // An InvalidDataException fails closed: the SecureHost process is stopped and
                    // the loop ends.
                    _logger.LogWarning(
                        ex,
                        "SecureHost IPC fail-closed for session_id {SessionId}.",
                        SessionId);
                    try
                    {
                        // StopAsync returns at once if the bridge is already disposed, so this
                        // does not repeat the disposal stop.
                        await StopAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception stopEx)
                    {
                        _logger.LogDebug(
                            stopEx,
                            "SecureHost fail-closed Stop failed for session_id {SessionId}.",
                            SessionId);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a broken pipe, ends the loop without stopping the
                    // process; the finally still reports the disconnect.
                    _logger.LogDebug(
                        ex,
                        "SecureHost IPC read loop ended for session_id {SessionId}.",
                        SessionId);
                    break;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including disposal, so the bridge is marked dead and any
            // pending input ack is failed.
            lock (_gate)
            {
                _alive = false;
                FailPendingInputAckUnlocked();
            }

            // Raised outside the lock; Disconnected also fires when the loop ends because of
            // disposal.
            RaiseDisconnectedOnce();
        }
    }

    private void RaiseDisconnectedOnce()
    {
        // The first caller swaps 0 to 1 and raises the event; any later call sees 1 and returns.
        if (Interlocked.Exchange(ref _disconnectedRaised, 1) != 0)
        {
            return;
        }

        try
        {
            // Handler exceptions are logged and not rethrown, because this runs inside the read
            // loop's finally.
            Disconnected?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "SecureHost Disconnected handler threw for session_id {SessionId}.",
                SessionId);
        }
    }
}
