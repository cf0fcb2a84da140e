using System.IO.Pipes;
using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Consent;
using NorriNia.DesktopHost.Capture;
using NorriNia.DesktopHost.Input;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost;

internal static class DesktopHostRuntime
{
    public static async Task<int> RunAsync(
        string pipeName,
        Guid expectedSessionId,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var logger = loggerFactory.CreateLogger("DesktopHost");
        logger.LogInformation("DesktopHost starting for session_id {SessionId}.", expectedSessionId);

        await using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // The connect is bounded by DesktopHostPipe.ConnectTimeout as well as host cancellation.
        // If the service never opens the pipe, ConnectAsync throws instead of waiting forever.
        using var linkedConnect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedConnect.CancelAfter(DesktopHostPipe.ConnectTimeout);
        await pipe.ConnectAsync(linkedConnect.Token).ConfigureAwait(false);
        logger.LogInformation("DesktopHost connected to Service pipe.");

        SipSorceryLabWebRtcPeer? peer = null;
        bool? pendingSecureHostAttached = null;
        string? pendingCaptureSection = null;
        int? pendingSlotBytes = null;
        bool? pendingCaptureProbeOk = null;
        Guid deviceId = Guid.Empty;
        CancellationTokenSource? recreateAnswerCts = null;
        PipeSecureHostInputForwarder? secureHostForwarder = null;
        bool ended = false;
        var recreateAnswerTimeout = DesktopHostIceRefresh.DefaultRecreateAnswerTimeout;
        var writeLock = new SemaphoreSlim(1, 1);
        try
        {
            while (!cancellationToken.IsCancellationRequested && !ended)
            {
                var envelope = await DesktopHostFrameCodec.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                if (envelope is null)
                {
                    break;
                }

                var payload = envelope.Payload;
                if (payload is null)
                {
                    logger.LogWarning("DesktopHost IPC missing payload type={Type}.", envelope.Type);
                    continue;
                }

                // Every message must carry this process's session id. A Guid.Empty id is rejected
                // even though the expected id is not checked against empty here.
                if (payload.SessionId == Guid.Empty || payload.SessionId != expectedSessionId)
                {
                    logger.LogDebug("Ignoring DesktopHost IPC type={Type}: empty or wrong session.", envelope.Type);
                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.start", StringComparison.Ordinal))
                {
                    // At most one peer exists per process. A repeated start is ignored rather than
                    // replacing a live peer and its event handlers.
                    if (peer is not null)
                    {
                        logger.LogWarning("Ignoring duplicate desktop.start.");
                        continue;
                    }

                    deviceId = payload.DeviceId;
                    var iceServers = (payload.IceServers ?? Array.Empty<DesktopHostIceServerIpc>())
                        .Select(s => new LabIceServerConfig(s.Urls, s.Username, s.Credential))
                        .ToList();
                    var scopes = payload.Scopes;
                    // An unknown codec or out-of-range monitor ends the host, instead of falling
                    // back to a default.
                    if (!LabVideoCodecWire.TryParse(payload.VideoCodec, out var codecKind))
                    {
                        logger.LogError(
                            "Rejecting desktop.start: unknown video_codec (fail-closed).");
                        ended = true;
                        break;
                    }
                    var monitorIndex = payload.MonitorIndex ?? 0;
                    if (!LabMonitorCatalog.IsInLabRange(monitorIndex))
                    {
                        logger.LogWarning(
                            "Rejecting desktop.start: monitor_index={Index} out of lab range (fail-closed).",
                            monitorIndex);
                        ended = true;
                        break;
                    }

                    try
                    {
                        peer = new SipSorceryLabWebRtcPeer(
                            iceServers,
                            loggerFactory.CreateLogger<SipSorceryLabWebRtcPeer>(),
                            scopes,
                            codecKind,
                            monitorIndex);
                        peer.SetMediaJsonlSessionId(expectedSessionId.ToString("D"));
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex,
                            "Failed to create lab peer (codec={Codec}); fail-closed.",
                            codecKind);
                        ended = true;
                        break;
                    }

                    logger.LogInformation("Lab peer created codec={Codec} monitor_index={MonitorIndex}.",
                        LabVideoCodecWire.ToWire(codecKind), monitorIndex);

                    // The forwarder is created before the handlers and the offer, so
                    // secure-desktop input has a route as soon as the peer can produce input.
                    peer.InputController.SetSecureHostForwarder(
                        secureHostForwarder = new PipeSecureHostInputForwarder(
                            pipe, writeLock, expectedSessionId, deviceId, logger));

                    // The secure-host state may arrive before desktop.start. It is cached below
                    // and replayed here once, then cleared so it is not applied twice.
                    if (pendingSecureHostAttached is { } attached)
                    {
                        peer.InputController.SetSecureHostAttached(attached);
                        // Not awaited. The read loop keeps draining the pipe while capture state
                        // is being applied.
                        peer.ApplySecureHostCaptureStateAsync(
                            attached,
                            attached ? pendingCaptureSection : null,
                            attached ? pendingSlotBytes : null,
                            expectedSessionId,
                            CancellationToken.None,
                            attached ? pendingCaptureProbeOk : null);
                        pendingSecureHostAttached = null;
                        pendingCaptureSection = null;
                        pendingSlotBytes = null;
                        pendingCaptureProbeOk = null;
                        logger.LogInformation(
                            "Applied pending desktop.securehost_state attached={Attached}.",
                            attached);
                    }

                    // The handlers fire on peer threads and write through writeLock. Their result
                    // is discarded, so a failed write here surfaces only if WriteLockedAsync
                    // itself logs it.
                    peer.InputController.ElevationRequested += (user, domain, pwd) =>
                    {
                        _ = WriteLockedAsync(
                            pipe,
                            writeLock,
                            "desktop.elevate",
                            new DesktopHostIpcPayload
                            {
                                SessionId = expectedSessionId,
                                DeviceId = deviceId,
                                ElevateUsername = user,
                                ElevateDomain = domain,
                                ElevatePassword = pwd
                            },
                            CancellationToken.None);
                    };

                    peer.InputController.SasRequested += () =>
                    {
                        logger.LogInformation("Viewer requested Ctrl+Alt+Del; forwarding desktop.sas.");
                        _ = WriteLockedAsync(
                            pipe,
                            writeLock,
                            "desktop.sas",
                            new DesktopHostIpcPayload
                            {
                                SessionId = expectedSessionId,
                                DeviceId = deviceId
                            },
                            CancellationToken.None);
                    };

                    peer.LocalIceCandidate += candidate => _ =
                        SendLocalIceAsync(pipe, writeLock, expectedSessionId, deviceId, candidate, logger, CancellationToken.None);

                    peer.PresenceUserStopRequested += () =>
                        _ = SendUserStopAsync(
                            pipe,
                            writeLock,
                            expectedSessionId,
                            deviceId,
                            logger,
                            CancellationToken.None);

                    try
                    {
                        var sdp = await peer.CreateAndSetLocalOfferAsync(cancellationToken).ConfigureAwait(false);
                        // Outgoing and incoming SDP are both capped at 65536 characters. An empty
                        // or oversized local offer ends the host rather than being sent.
                        if (string.IsNullOrWhiteSpace(sdp) || sdp.Length > WebrtcSignalingLimits.MaxSdpChars)
                        {
                            logger.LogWarning("Offer SDP missing or over size cap; exiting.");
                            ended = true;
                            break;
                        }

                        await WriteLockedAsync(
                            pipe,
                            writeLock,
                            "desktop.offer",
                            new DesktopHostIpcPayload
                            {
                                SessionId = expectedSessionId,
                                DeviceId = deviceId,
                                Sdp = sdp
                            },
                            cancellationToken).ConfigureAwait(false);
                        logger.LogInformation("Sent desktop.offer to Service.");

                        // The monitor list follows the offer. TrySendMonitorsAsync swallows its
                        // own failures, so a failed list does not end the session.
                        await TrySendMonitorsAsync(pipe, writeLock, expectedSessionId, deviceId, peer, logger, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to create lab offer.");
                        ended = true;
                        break;
                    }

                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.refresh_ice", StringComparison.Ordinal))
                {
                    if (peer is null)
                    {
                        logger.LogDebug("Ignoring desktop.refresh_ice: no peer yet.");
                        continue;
                    }

                    // Any earlier answer deadline is cancelled first, so only the newest recreated
                    // offer has a timeout running.
                    CancelRecreateAnswerWait(ref recreateAnswerCts);
                    var refreshOutcome = await DesktopHostIceRefresh
                        .TryRecreateAsync(peer, payload.IceServers, logger, cancellationToken)
                        .ConfigureAwait(false);

                    // A failed recreate tells the service through desktop.end before stopping.
                    // Setting ended and continuing lets the while condition exit the loop.
                    if (!refreshOutcome.Success || string.IsNullOrWhiteSpace(refreshOutcome.OfferSdp))
                    {
                        await SendEndAsync(
                            pipe,
                            writeLock,
                            expectedSessionId,
                            deviceId,
                            refreshOutcome.FailReason ?? "ice_recreate_fail",
                            logger,
                            cancellationToken).ConfigureAwait(false);
                        ended = true;
                        continue;
                    }

                    var offerSdp = refreshOutcome.OfferSdp!;
                    if (offerSdp.Length > WebrtcSignalingLimits.MaxSdpChars)
                    {
                        logger.LogWarning(
                            "desktop.refresh_ice recreate=fail ice_count={IceCount} (offer over size cap)",
                            payload.IceServers?.Count ?? 0);
                        await SendEndAsync(pipe, writeLock, expectedSessionId, deviceId, "ice_recreate_fail", logger, cancellationToken)
                            .ConfigureAwait(false);
                        ended = true;
                        continue;
                    }

                    try
                    {
                        await WriteLockedAsync(
                            pipe,
                            writeLock,
                            "desktop.offer",
                            new DesktopHostIpcPayload
                            {
                                SessionId = expectedSessionId,
                                DeviceId = deviceId,
                                Sdp = offerSdp
                            },
                            cancellationToken).ConfigureAwait(false);
                        logger.LogInformation("Sent desktop.offer after ice refresh recreate.");
                        // After a recreated offer, an answer must arrive within
                        // recreateAnswerTimeout, or the host sends desktop.end itself.
                        recreateAnswerCts = StartRecreateAnswerWait(
                            pipe,
                            writeLock,
                            expectedSessionId,
                            deviceId,
                            recreateAnswerTimeout,
                            logger,
                            markEnded: () => ended = true,
                            cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to send desktop.offer after ice refresh recreate.");
                        await SendEndAsync(pipe, writeLock, expectedSessionId, deviceId, "ice_recreate_fail", logger, CancellationToken.None)
                            .ConfigureAwait(false);
                        ended = true;
                    }

                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.securehost_state", StringComparison.Ordinal))
                {
                    var attached = payload.SecureHostAttached ?? false;
                    var captureSection = attached ? payload.CaptureSection : null;
                    int? slotBytes = attached ? payload.SlotBytes : null;
                    bool? captureProbeOk = attached ? payload.CaptureProbeOk : null;
                    // A capture section that fails the session name check is only logged. It is
                    // still cached or applied below as it came.
                    if (attached && !string.IsNullOrWhiteSpace(captureSection)
                        && !SecureHostFrameSection.IsValidSectionName(captureSection!, expectedSessionId))
                    {
                        logger.LogWarning(
                            "desktop.securehost_state capture_section failed name bind for session_id {SessionId}.",
                            expectedSessionId);
                    }

                    if (peer is null)
                    {
                        pendingSecureHostAttached = attached;
                        pendingCaptureSection = captureSection;
                        pendingSlotBytes = slotBytes;
                        pendingCaptureProbeOk = captureProbeOk;
                        logger.LogInformation(
                            "Cached desktop.securehost_state attached={Attached} captureProbeOk={ProbeOk} until peer exists.",
                            attached,
                            captureProbeOk);
                        continue;
                    }

                    peer.InputController.SetSecureHostAttached(attached);
                    peer.ApplySecureHostCaptureStateAsync(
                        attached,
                        captureSection,
                        slotBytes,
                        expectedSessionId,
                        CancellationToken.None,
                        captureProbeOk);
                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.securehost_capture", StringComparison.Ordinal))
                {
                    if (peer is null)
                    {
                        logger.LogDebug("Ignoring desktop.securehost_capture: no peer.");
                        continue;
                    }

                    // `is not > 0` also rejects a null Seq. Every other field needed to locate the
                    // frame must be present as well.
                    if (payload.Seq is not > 0
                        || payload.Slot is null
                        || payload.Width is null
                        || payload.Height is null
                        || payload.Stride is null)
                    {
                        logger.LogDebug("Ignoring desktop.securehost_capture: incomplete meta.");
                        continue;
                    }

                    peer.TryPublishSecureHostCaptureMeta(
                        payload.Seq.Value,
                        payload.Slot.Value,
                        payload.Width.Value,
                        payload.Height.Value,
                        payload.Stride.Value,
                        payload.Format,
                        payload.NativeWidth,
                        payload.NativeHeight);
                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.input_ack", StringComparison.Ordinal))
                {
                    secureHostForwarder?.TryCompleteAck(payload.CorrId, payload.Ok ?? false, payload.Reason, payload.InputKind);
                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.switch_monitor", StringComparison.Ordinal))
                {
                    if (peer is null)
                    {
                        logger.LogDebug("Ignoring desktop.switch_monitor: no peer.");
                        continue;
                    }

                    if (payload.MonitorIndex is null)
                    {
                        logger.LogWarning("Rejecting desktop.switch_monitor: missing monitor_index.");
                        continue;
                    }

                    if (peer.TrySwitchMonitor(payload.MonitorIndex.Value))
                    {
                        logger.LogInformation("desktop.switch_monitor applied index={Index}.",
                            payload.MonitorIndex.Value);
                        await TrySendMonitorsAsync(pipe, writeLock, expectedSessionId, deviceId, peer, logger, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        logger.LogWarning("desktop.switch_monitor rejected index={Index} (fail-closed; peer kept).",
                            payload.MonitorIndex.Value);
                    }

                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.answer", StringComparison.Ordinal))
                {
                    if (peer is null)
                    {
                        logger.LogDebug("Ignoring desktop.answer: no peer.");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(payload.Sdp) || payload.Sdp!.Length > WebrtcSignalingLimits.MaxSdpChars)
                    {
                        logger.LogWarning("Rejecting desktop.answer: sdp missing or over size cap.");
                        continue;
                    }

                    try
                    {
                        await peer.ApplyRemoteAnswerAsync(payload.Sdp, cancellationToken).ConfigureAwait(false);
                        // A successful answer stops the recreate deadline.
                        CancelRecreateAnswerWait(ref recreateAnswerCts);
                        logger.LogInformation("Applied desktop.answer.");
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Failed to apply desktop.answer.");
                        // A failed answer ends the session only while a recreated offer is
                        // waiting. A bad answer to the first offer is just logged and the session
                        // stays up.
                        if (recreateAnswerCts is not null)
                        {
                            CancelRecreateAnswerWait(ref recreateAnswerCts);
                            await SendEndAsync(
                                    pipe,
                                    writeLock,
                                    expectedSessionId,
                                    deviceId,
                                    "ice_recreate_fail",
                                    logger,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            ended = true;
                        }
                    }

                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.ice", StringComparison.Ordinal))
                {
                    // Remote candidates use the same 4096-character cap as local ones. Anything
                    // empty, oversized, or arriving before the peer exists is dropped silently.
                    if (peer is null || string.IsNullOrWhiteSpace(payload.Candidate) ||
                        payload.Candidate.Length > WebrtcSignalingLimits.MaxCandidateChars)
                    {
                        continue;
                    }

                    try
                    {
                        await peer.AddRemoteIceCandidateAsync(
                                payload.Candidate,
                                payload.SdpMid,
                                payload.SdpMlineIndex,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug(ex, "Failed to apply desktop.ice.");
                    }

                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.end", StringComparison.Ordinal))
                {
                    logger.LogInformation("Received desktop.end; exiting.");
                    // Disarm may throw, and that must not stop the pending ack from being failed
                    // below.
                    try { peer?.InputController.Disarm("desktop.end"); } catch { }
                    secureHostForwarder?.FailPendingAck();
                    ended = true;
                    break;
                }

                if (string.Equals(envelope.Type, "desktop.elevate_response", StringComparison.Ordinal))
                {
                    logger.LogInformation(
                        "Received desktop.elevate_response: success={Success} err={Error}",
                        payload.ElevateSuccess,
                        payload.ElevateError);
                    if (peer is not null)
                    {
                        // Only an explicit true reports success. A null or false ElevateSuccess is
                        // sent to the viewer as "failed".
                        var status = payload.ElevateSuccess == true ? "success" : "failed";
                        var error = payload.ElevateError ?? string.Empty;
                        peer.SendElevationResponse(status, error);
                    }
                    continue;
                }

                if (string.Equals(envelope.Type, "desktop.sas_response", StringComparison.Ordinal))
                {
                    logger.LogInformation(
                        "Received desktop.sas_response status={Status}.",
                        payload.Reason);
                    if (string.Equals(payload.Reason, "approved", StringComparison.Ordinal))
                    {
                        var sasPeer = peer;
                        // The SAS attempt runs on the thread pool so the read loop is not blocked.
                        // The peer is captured into sasPeer first, so the work item uses the peer
                        // as it is at this moment.
                        ThreadPool.UnsafeQueueUserWorkItem(_ =>
                        {
                            if (SecureAttentionSequence.TrySendToCurrentSession(logger))
                            {
                                sasPeer?.SendSasResult("sent");
                            }
                            else
                            {
                                sasPeer?.SendSasResult("failed");
                            }
                        }, null);
                    }
                    else
                    {
                        // Only known status words are relayed. Any other reason, including null,
                        // becomes "failed".
                        var declineStatus = SasWire.IsKnownStatus(payload.Reason) ? payload.Reason! : "failed";
                        peer?.SendSasResult(declineStatus);
                    }
                    continue;
                }
            }
        }
        finally
        {
            // Cleanup order matters. The answer deadline and blocked input senders are released
            // before the peer is disposed, and writeLock is disposed last, after nothing can
            // write.
            CancelRecreateAnswerWait(ref recreateAnswerCts);
            secureHostForwarder?.FailPendingAck();
            if (peer is not null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }

            writeLock.Dispose();
        }

        logger.LogInformation("DesktopHost exiting for session_id {SessionId}.", expectedSessionId);
        return 0;
    }

    private static async Task WriteLockedAsync(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        string type,
        DesktopHostIpcPayload payload,
        CancellationToken cancellationToken)
    {
        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DesktopHostFrameCodec.WriteAsync(pipe, type, payload, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    private static async Task TrySendMonitorsAsync(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        Guid sessionId,
        Guid deviceId,
        SipSorceryLabWebRtcPeer peer,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            var monitors = peer.GetMonitors();
            // An empty monitor list sends nothing, so the service keeps any list it already has.
            if (monitors.Count == 0)
            {
                return;
            }

            await WriteLockedAsync(
                    pipe,
                    writeLock,
                    "desktop.monitors",
                    new DesktopHostIpcPayload
                    {
                        SessionId = sessionId,
                        DeviceId = deviceId,
                        Monitors = monitors.Select(m => new DesktopHostMonitorIpc
                        {
                            Index = m.Index,
                            Left = m.Left,
                            Top = m.Top,
                            Width = m.Width,
                            Height = m.Height,
                            IsPrimary = m.IsPrimary
                        }).ToList()
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            logger.LogInformation("Sent desktop.monitors count={Count}.", monitors.Count);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send desktop.monitors.");
        }
    }

    private static async Task SendLocalIceAsync(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        Guid sessionId,
        Guid deviceId,
        LabIceCandidate candidate,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(candidate.Candidate) || candidate.Candidate.Length > WebrtcSignalingLimits.MaxCandidateChars)
        {
            return;
        }

        try
        {
            await WriteLockedAsync(
                    pipe,
                    writeLock,
                    "desktop.ice",
                    new DesktopHostIpcPayload
                    {
                        SessionId = sessionId,
                        DeviceId = deviceId,
                        Candidate = candidate.Candidate,
                        SdpMid = candidate.SdpMid,
                        SdpMlineIndex = candidate.SdpMLineIndex
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send local desktop.ice.");
        }
    }

    private static CancellationTokenSource StartRecreateAnswerWait(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        Guid sessionId,
        Guid deviceId,
        TimeSpan timeout,
        ILogger logger,
        Action markEnded,
        CancellationToken hostCancellation)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostCancellation);
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelled through CancelRecreateAnswerWait when an answer arrives or a new
                // refresh starts. That cancellation is treated as a normal exit.
                await Task.Delay(timeout, token).ConfigureAwait(false);
                logger.LogWarning(
                    "desktop.refresh_ice recreate answer timeout; fail-closed end for session_id {SessionId}.",
                    sessionId);
                // CancellationToken.None lets the end message be written even if host cancellation
                // fires during the timeout path.
                await SendEndAsync(
                        pipe,
                        writeLock,
                        sessionId,
                        deviceId,
                        "ice_recreate_answer_timeout",
                        logger,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                markEnded();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Recreate answer wait ended with error.");
            }
        });
        return cts;
    }

    /// <summary>
    /// This can run more than once for the same source and in the finally block. Cancel and Dispose
    /// failures are swallowed, and the caller's reference is set to null, so a repeat call does
    /// nothing.
    /// </summary>
    private static void CancelRecreateAnswerWait(ref CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            cts.Dispose();
        }
        catch
        {
        }

        cts = null;
    }

    private static async Task SendEndAsync(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        Guid sessionId,
        Guid deviceId,
        string reason,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            await WriteLockedAsync(
                    pipe,
                    writeLock,
                    "desktop.end",
                    new DesktopHostIpcPayload
                    {
                        SessionId = sessionId,
                        DeviceId = deviceId,
                        Reason = reason
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            logger.LogInformation(
                "Sent desktop.end reason={Reason} for session_id {SessionId}.",
                reason,
                sessionId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to send desktop.end reason={Reason} for session_id {SessionId}.",
                reason,
                sessionId);
        }
    }

    private static async Task SendUserStopAsync(
        PipeStream pipe,
        SemaphoreSlim writeLock,
        Guid sessionId,
        Guid deviceId,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // This guards an empty session id. In RunAsync, the messages that reach the peer have
        // already been checked to match expectedSessionId.
        if (sessionId == Guid.Empty)
        {
            logger.LogDebug("Ignoring presence Stop: empty session_id.");
            return;
        }

        try
        {
            await WriteLockedAsync(
                    pipe,
                    writeLock,
                    "desktop.user_stop",
                    new DesktopHostIpcPayload
                    {
                        SessionId = sessionId,
                        DeviceId = deviceId
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            logger.LogInformation(
                "Sent desktop.user_stop for session_id {SessionId} (presence banner Stop).",
                sessionId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to send desktop.user_stop for session_id {SessionId}.", sessionId);
        }
    }

    /// <summary>Sends <c>desktop.input</c> over the agent pipe and waits for matching <c>desktop.input_ack</c>.</summary>
    internal sealed class PipeSecureHostInputForwarder : ILabSecureHostInputForwarder
    {
        private readonly PipeStream _pipe;
        private readonly SemaphoreSlim _writeLock;
        private readonly Guid _sessionId;
        private readonly Guid _deviceId;
        private readonly ILogger _logger;
        private long _nextCorrId;
        private long _pendingCorrId;
        private TaskCompletionSource<bool>? _ackTcs;
        private readonly object _ackGate = new();
        private readonly LabInputAckReasonTallies _ackTallies = new();

        public PipeSecureHostInputForwarder(
            PipeStream pipe,
            SemaphoreSlim writeLock,
            Guid sessionId,
            Guid deviceId,
            ILogger logger)
        {
            _pipe = pipe;
            _writeLock = writeLock;
            _sessionId = sessionId;
            _deviceId = deviceId;
            _logger = logger;
        }

        public bool TryForwardMouseMove(int absX, int absY) =>
            SendAndWaitAck(new DesktopHostIpcPayload
            {
                SessionId = _sessionId,
                DeviceId = _deviceId,
                InputKind = "mouse.move",
                AbsX = absX,
                AbsY = absY
            });

        public bool TryForwardMouseButton(bool down, int? absX, int? absY) =>
            SendAndWaitAck(new DesktopHostIpcPayload
            {
                SessionId = _sessionId,
                DeviceId = _deviceId,
                InputKind = "mouse.button",
                Button = "left",
                Down = down,
                AbsX = absX,
                AbsY = absY
            });

        public string FormatAckReasonTallies() => _ackTallies.Format();

        public void TryCompleteAck(long? corrId, bool ok, string? reason, string? inputKind)
        {
            TaskCompletionSource<bool>? tcs = null;
            lock (_ackGate)
            {
                // An ack completes the wait only when its corr_id equals the one pending. A late
                // ack for a superseded or timed-out input is dropped, so a stale result is never
                // taken for the current one.
                if (corrId is { } id && _ackTcs is not null && id == _pendingCorrId)
                {
                    tcs = _ackTcs;
                    _ackTcs = null;
                    _pendingCorrId = 0;
                }
            }

            if (tcs is null)
            {
                _logger.LogDebug("desktop.input_ack ignored unmatched corr_id={CorrId} for session_id {SessionId}.",
                    corrId, _sessionId);
                return;
            }

            // Tallies count only matched acks. Timeouts are counted separately through
            // ObserveTimeout.
            _ackTallies.Observe(ok, reason);
            _logger.LogDebug(
                "desktop.input_ack kind={Kind} ok={Ok} reason={Reason} session_id={SessionId} corr_id={CorrId}.",
                inputKind, ok, reason, _sessionId, corrId);
            tcs.TrySetResult(ok);
        }

        /// <summary>
        /// Releases any blocked input sender with false. It is called on desktop.end and in the
        /// loop's finally, so no caller stays blocked once the host stops.
        /// </summary>
        public void FailPendingAck()
        {
            TaskCompletionSource<bool>? tcs;
            lock (_ackGate)
            {
                tcs = _ackTcs;
                _ackTcs = null;
                _pendingCorrId = 0;
            }

            tcs?.TrySetResult(false);
        }

        private bool SendAndWaitAck(DesktopHostIpcPayload payload)
        {
            try
            {
                // Blocks the caller until the write and the ack both finish. The read loop has to
                // stay free to dispatch desktop.input_ack, or this wait can only end by timeout.
                return SendAndWaitAckAsync(payload).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "desktop.input forward failed (payload not logged).");
                return false;
            }
        }

        private async Task<bool> SendAndWaitAckAsync(DesktopHostIpcPayload payload)
        {
            // RunContinuationsAsynchronously keeps the pipe read loop, which completes this source
            // from TryCompleteAck, from running the waiting caller's continuation inline on its
            // own thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_ackGate)
            {
                // Correlation ids start at 1 and grow. Zero is kept as the "nothing pending" value
                // in _pendingCorrId, so an ack carrying corr_id 0 can never match.
                var corr = ++_nextCorrId;
                payload.CorrId = corr;
                var previous = _ackTcs;
                _ackTcs = tcs;
                _pendingCorrId = corr;
                // Only one input may wait for an ack at a time. A newer send supersedes the older
                // wait, and the superseded caller gets false instead of hanging until its own
                // timeout.
                previous?.TrySetResult(false);
            }

            try
            {
                await DesktopHostRuntime.WriteLockedAsync(
                        _pipe,
                        _writeLock,
                        "desktop.input",
                        payload,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ClearAckWait(tcs);
                _logger.LogDebug(ex, "Failed to send desktop.input corr_id={CorrId} (payload not logged).",
                    payload.CorrId);
                return false;
            }

            using var timeoutCts = new CancellationTokenSource(DesktopHostPipe.InputAckTimeout);
            try
            {
                // The registration is disposed before timeoutCts, so the callback cannot fire on a
                // source that is already disposed. A timeout cancels the task, and the catch below
                // maps that to false.
                await using var reg = timeoutCts.Token.Register(() => tcs.TrySetCanceled(timeoutCts.Token));
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                ClearAckWait(tcs);
                _ackTallies.ObserveTimeout();
                _logger.LogDebug(
                    "desktop.input_ack timeout for session_id {SessionId} corr_id={CorrId} kind={Kind}.",
                    _sessionId,
                    payload.CorrId,
                    payload.InputKind);
                return false;
            }
        }

        private void ClearAckWait(TaskCompletionSource<bool> tcs)
        {
            lock (_ackGate)
            {
                // The wait is cleared only if it is still this call's own. A newer send may
                // already have replaced it, and its state must not be wiped.
                if (ReferenceEquals(_ackTcs, tcs))
                {
                    _ackTcs = null;
                    _pendingCorrId = 0;
                }
            }

            // TrySetResult is a no-op when the task is already complete or cancelled, so calling
            // it unconditionally is harmless.
            tcs.TrySetResult(false);
        }
    }
}
