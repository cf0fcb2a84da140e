using System.Text.Json;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;
using NorriNia.Core.Media;
using NorriNia.DesktopHost.Capture;
using NorriNia.DesktopHost.Input;
using NorriNia.DesktopHost.Rgb;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;

namespace NorriNia.DesktopHost;

/// <summary>
/// The host's WebRTC peer for one session: a send-only H.264 track fed by the desktop capture pump
/// (or by SecureHost frames while the secure desktop is shown), the viewer's input data channel, and
/// the negotiated RGB refinement channel when <see cref="RgbRefinementFeature"/> is on. Input is armed
/// once video runs with the presence notice shown, and disarmed when the connection drops.
/// </summary>
internal sealed class SipSorceryLabWebRtcPeer : IAsyncDisposable
{
    /// <summary>Label of the data channel the host opens for viewer input, chat and replies.</summary>
    public const string InputChannelLabel = "input";

    /// <summary>Type of the host's reply to <c>elevation.request</c>.</summary>
    public const string ElevationResultType = "elevation.result";

    private readonly ILogger _logger;
    private readonly IPrimaryMonitorGeometry _geometry;
    private readonly ILabRawVideoPump _pump;
    private readonly SecureHostRoutedPump _route;
    private readonly ILabEncodedCaptureVideoSource _video;
    private readonly ICapturePresenceIndicator _presence = NoOpCapturePresenceIndicator.Instance;
    private readonly RgbRefinementHostController? _rgb;
    private readonly object _gate = new();
    private IReadOnlyList<LabIceServerConfig> _iceServers;
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _inputChannel;
    private LabSessionChatWindow? _chat;
    private SecureHostFrameSectionReader? _section;
    private string? _mediaSessionId;
    private MediaJsonlWriter? _jsonl;
    private int _videoStarted;
    private bool _presenceOk;
    private long _lastKeyframeTicks;
    private bool _disposed;

    public SipSorceryLabWebRtcPeer(
        IReadOnlyList<LabIceServerConfig> iceServers,
        ILogger<SipSorceryLabWebRtcPeer> logger,
        IReadOnlyList<string>? scopes,
        LabVideoCodecKind codec,
        int monitorIndex)
    {
        _logger = logger;
        _iceServers = iceServers;
        (_geometry, _pump) = CreateCapture(logger, monitorIndex);
        _route = new SecureHostRoutedPump(_pump);
        _video = LabEncodedVideoSourceFactory.Create(_route, logger, codec, _presence);
        _video.OnVideoSourceEncodedSample += OnEncodedSample;
        _presence.UserStopRequested += OnPresenceUserStop;
        if (RgbRefinementFeature.IsEnabled() && _pump is ICursorFreeDesktopTap tap)
        {
            _rgb = new RgbRefinementHostController(logger);
            tap.CursorFreeDesktopArrived += _rgb.OnCursorFreeDesktopFrame;
        }

        InputController = new LabInputController(_geometry, scopes, logger);
    }

    /// <summary>
    /// Makes the monitor geometry and the raw capture pump of a new peer: the Windows desktop
    /// capture, unless a test hands in its own (this machine has no desktop to capture).
    /// </summary>
    internal static Func<ILogger, int, (IPrimaryMonitorGeometry Geometry, ILabRawVideoPump Pump)> CreateCapture { get; set; }
        = CreateDesktopCapture;

    public LabInputController InputController { get; }

    public event Action<LabIceCandidate>? LocalIceCandidate;

    public event Action? PresenceUserStopRequested;

    /// <summary>
    /// Opens the media JSONL of this process (when the lab switch is on) and tags it with the
    /// session; the peer closes it again.
    /// </summary>
    public void SetMediaJsonlSessionId(string sessionId)
    {
        _mediaSessionId = sessionId;
        _jsonl ??= MediaJsonlWriter.TryAttach("host");
        _jsonl?.WriteSessionConfig(new Dictionary<string, object?> { ["session_id"] = sessionId });
    }

    public Task<string?> CreateAndSetLocalOfferAsync(CancellationToken cancellationToken) =>
        OfferOnNewConnectionAsync(_iceServers, cancellationToken);

    /// <summary>Closes the current connection and offers a new one on other ICE servers.</summary>
    internal Task<string?> RecreatePeerConnectionAsync(
        IReadOnlyList<LabIceServerConfig> iceServers,
        CancellationToken cancellationToken)
    {
        _iceServers = iceServers;
        return OfferOnNewConnectionAsync(iceServers, cancellationToken);
    }

    public Task ApplyRemoteAnswerAsync(string sdp, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var pc = _pc ?? throw new InvalidOperationException("No local offer to answer.");
        var result = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"Remote answer rejected: {result}.");
        }

        return Task.CompletedTask;
    }

    public Task AddRemoteIceCandidateAsync(string candidate, string? sdpMid, int? sdpMLineIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var pc = _pc ?? throw new InvalidOperationException("No peer connection.");
        pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = sdpMid ?? "0",
            sdpMLineIndex = (ushort)(sdpMLineIndex ?? 0),
        });
        return Task.CompletedTask;
    }

    public IReadOnlyList<LabMonitorBounds> GetMonitors() =>
        (_pump as ILabMonitorSwitchable)?.GetMonitors() ?? Array.Empty<LabMonitorBounds>();

    /// <summary>Switches capture to another monitor; the viewer gets the new list.</summary>
    public bool TrySwitchMonitor(int monitorIndex)
    {
        if (_pump is not ILabMonitorSwitchable switchable || !switchable.TrySwitchMonitor(monitorIndex))
        {
            return false;
        }

        _rgb?.OnMonitorOrGeometryChanged();
        RequestKeyFrame();
        SendMonitorList();
        return true;
    }

    /// <summary>
    /// Follows the SecureHost: while it is attached with a probed section bound to this session,
    /// video comes from the section; otherwise from the desktop pump. Never throws.
    /// </summary>
    public Task ApplySecureHostCaptureStateAsync(
        bool attached,
        string? captureSection,
        int? slotBytes,
        Guid sessionId,
        CancellationToken cancellationToken,
        bool? captureProbeOk)
    {
        SecureHostFrameSectionReader? opened = null;
        if (attached && captureProbeOk == true && slotBytes is > 0
            && SecureHostFrameSection.IsValidSectionName(captureSection, sessionId))
        {
            try
            {
                opened = SecureHostFrameSectionReader.Open(captureSection!, slotBytes.Value);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SecureHost frame section open failed; video stays on the desktop pump.");
            }
        }
        else if (attached)
        {
            _logger.LogInformation("SecureHost attached without a usable capture section (probe={ProbeOk}).", captureProbeOk);
        }

        SecureHostFrameSectionReader? previous;
        lock (_gate)
        {
            previous = _section;
            _section = _disposed ? null : opened;
        }

        previous?.Dispose();
        var secureRoute = opened is not null;
        if (_route.SetSecureHostActive(secureRoute))
        {
            _rgb?.OnSecureHostRouteChanged(secureRoute);
            if (!secureRoute)
            {
                RestoreMonitorGeometry();
            }

            RequestKeyFrame();
        }

        return Task.CompletedTask;
    }

    /// <summary>Reads the SecureHost frame the service announced and sends it to the encoder.</summary>
    public bool TryPublishSecureHostCaptureMeta(
        long seq,
        int slot,
        int width,
        int height,
        int stride,
        string? format,
        int? nativeWidth,
        int? nativeHeight)
    {
        SecureHostFrameSectionReader? section;
        lock (_gate)
        {
            section = _section;
        }

        if (section is null)
        {
            return false;
        }

        if (!SecureHostFrameSection.TryValidateCaptureMeta(section.SlotBytes, slot, width, height, stride, format, out var reason))
        {
            _logger.LogDebug("SecureHost capture meta rejected reason={Reason}.", reason);
            return false;
        }

        if (!section.TryReadSlot(slot, seq, width, height, stride, out var bgra))
        {
            return false;
        }

        if (nativeWidth is { } nw && nativeHeight is { } nh)
        {
            (_geometry as MutableMonitorGeometry)?.ApplySecureHostNativeSize(nw, nh);
        }

        _route.PublishSecureHostFrame(new LabRawVideoFrame(bgra, width, height, 1000 / SecureHostFrameSection.TargetFps));
        return true;
    }

    public void SendElevationResponse(string status, string error) =>
        SendToViewer(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["v"] = 1,
            ["type"] = ElevationResultType,
            ["status"] = status,
            ["error"] = error,
        }));

    public void SendSasResult(string status) => SendToViewer(SasWire.BuildResult(status));

    public async ValueTask DisposeAsync()
    {
        RTCPeerConnection? pc;
        SecureHostFrameSectionReader? section;
        LabSessionChatWindow? chat;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            pc = _pc;
            _pc = null;
            section = _section;
            _section = null;
            chat = _chat;
            _chat = null;
        }

        try { InputController.Disarm("peer_dispose"); } catch { }
        _presence.UserStopRequested -= OnPresenceUserStop;
        _video.OnVideoSourceEncodedSample -= OnEncodedSample;
        chat?.Dispose();
        if (_rgb is not null)
        {
            await _rgb.DisposeAsync().ConfigureAwait(false);
        }

        // The video source owns the pump (through the route) and the presence notice.
        await _video.DisposeAsync().ConfigureAwait(false);
        section?.Dispose();
        pc?.close();
        _jsonl?.Dispose();
        _logger.LogInformation("Lab peer disposed session_id={SessionId}.", _mediaSessionId);
    }

    private static (IPrimaryMonitorGeometry, ILabRawVideoPump) CreateDesktopCapture(ILogger logger, int monitorIndex)
    {
        var geometry = new MutableMonitorGeometry();
        return (geometry, LabCapturePumpFactory.Create(logger, monitorIndex, geometry));
    }

    private async Task<string?> OfferOnNewConnectionAsync(
        IReadOnlyList<LabIceServerConfig> iceServers,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = iceServers
                .Select(s => new RTCIceServer { urls = s.Urls, username = s.Username, credential = s.Credential })
                .ToList(),
        });
        RTCPeerConnection? previous;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _pc;
            _pc = pc;
            _inputChannel = null;
        }

        if (previous is not null)
        {
            InputController.Disarm("pc_recreate");
            previous.close();
        }

        pc.onicecandidate += candidate =>
        {
            if (ReferenceEquals(_pc, pc) && candidate?.candidate is { Length: > 0 } text)
            {
                LocalIceCandidate?.Invoke(new LabIceCandidate(text, candidate.sdpMid, candidate.sdpMLineIndex));
            }
        };
        pc.onconnectionstatechange += state => OnConnectionStateChange(pc, state);
        pc.ondatachannel += channel =>
        {
            if (channel.label != RgbRefinementWire.Label)
            {
                AttachInputChannel(channel);
            }
        };
        pc.OnReceiveReport += (_, media, report) =>
        {
            if (media == SDPMediaTypesEnum.video
                && report?.Feedback?.Header.PayloadFeedbackMessageType is PSFBFeedbackTypesEnum.PLI or PSFBFeedbackTypesEnum.FIR
                && LabKeyframeRecoveryGate.TryEnter(ref _lastKeyframeTicks))
            {
                RequestKeyFrame();
            }
        };

        pc.addTrack(new MediaStreamTrack(_video.GetVideoSourceFormats(), MediaStreamStatusEnum.SendOnly));
        AttachInputChannel(await pc.createDataChannel(InputChannelLabel).ConfigureAwait(false));
        if (_rgb is not null)
        {
            // Attached before the channel opens, so the caps exchange runs on it.
            _rgb.AttachDataChannel(await pc
                .createDataChannel(
                    RgbRefinementWire.Label,
                    new RTCDataChannelInit { negotiated = true, id = RgbRefinementWire.NegotiatedStreamId })
                .ConfigureAwait(false));
        }

        var offer = pc.createOffer();
        await pc.setLocalDescription(offer).ConfigureAwait(false);
        return offer.sdp;
    }

    private void OnConnectionStateChange(RTCPeerConnection pc, RTCPeerConnectionState state)
    {
        if (!ReferenceEquals(_pc, pc))
        {
            return;
        }

        _logger.LogInformation("Lab peer connection state={State}.", state);
        if (state == RTCPeerConnectionState.connected)
        {
            _ = StartVideoAndArmAsync();
        }
        else if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected or RTCPeerConnectionState.closed)
        {
            InputController.Disarm("pc_" + state);
        }
    }

    private async Task StartVideoAndArmAsync()
    {
        if (Interlocked.Exchange(ref _videoStarted, 1) == 1)
        {
            // Video already runs; the new connection needs a keyframe to start decoding.
            RequestKeyFrame();
        }
        else
        {
            try
            {
                _presenceOk = await _video.StartVideoAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _videoStarted, 0);
                _logger.LogError(ex, "Lab video start failed; input stays disarmed.");
                return;
            }
        }

        // Input follows the presence notice: without it the user is not told, so nothing is injected.
        if (_presenceOk)
        {
            InputController.Arm("video_started");
        }
    }

    private void AttachInputChannel(RTCDataChannel channel)
    {
        lock (_gate)
        {
            _inputChannel = channel;
        }

        channel.onmessage += OnInputMessage;
    }

    private void OnInputMessage(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
    {
        if (!LabInputWireParser.TryParse(data, out var evt) || evt is null)
        {
            _logger.LogDebug("Lab input message rejected (payload not logged).");
            return;
        }

        switch (evt)
        {
            case LabChatEvent chat:
                Chat().ShowIncoming(chat.Text);
                break;
            case LabQualitySetEvent quality:
                CaptureSoftScale.ApplyQuality(quality.MaxWidth);
                break;
            case LabNetFeedbackEvent feedback:
                SendToViewer(NetFeedbackWire.BuildEcho(feedback.Token));
                _video.OnNetworkFeedback(new NetworkFeedbackSample(
                    NetworkFeedbackSource.ViewerReport,
                    feedback.RecvKbps * 1000,
                    feedback.LossPerMille / 1000.0,
                    feedback.RttMs,
                    feedback.QueueMs));
                break;
            case LabMonitorsQueryEvent:
                SendMonitorList();
                break;
            case LabMonitorSelectEvent select:
                if (!TrySwitchMonitor(select.Index))
                {
                    SendMonitorList();
                }

                break;
            default:
                InputController.Handle(evt);
                break;
        }
    }

    private LabSessionChatWindow Chat()
    {
        lock (_gate)
        {
            if (_chat is null)
            {
                _chat = new LabSessionChatWindow(_logger);
                _chat.MessageSent += text => SendToViewer(SessionTextWire.BuildChat(text));
            }

            return _chat;
        }
    }

    private void SendMonitorList()
    {
        var selected = (_pump as ILabMonitorSwitchable)?.SelectedMonitorIndex ?? 0;
        var items = GetMonitors().Select(m => new MonitorWireItem(m.Index, m.Width, m.Height, m.IsPrimary)).ToList();
        SendToViewer(MonitorSelectWire.BuildList(selected, items));
    }

    private void SendToViewer(string json)
    {
        RTCDataChannel? channel;
        lock (_gate)
        {
            channel = _inputChannel;
        }

        if (channel?.readyState != RTCDataChannelState.open)
        {
            _logger.LogDebug("Lab input channel not open; reply dropped.");
            return;
        }

        try
        {
            channel.send(json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lab input channel send failed.");
        }
    }

    private void OnEncodedSample(uint durationRtpUnits, byte[] sample)
    {
        try
        {
            _pc?.SendVideo(durationRtpUnits, sample);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lab video send failed.");
        }
    }

    private void RequestKeyFrame()
    {
        try
        {
            _video.RequestKeyFrame(KeyFrameReason.Explicit);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lab keyframe request failed.");
        }
    }

    /// <summary>Back from the secure desktop, input maps onto the selected monitor again.</summary>
    private void RestoreMonitorGeometry()
    {
        if (_geometry is MutableMonitorGeometry geometry && _pump is ILabMonitorSwitchable switchable)
        {
            var selected = switchable.SelectedMonitorIndex;
            var monitor = switchable.GetMonitors().FirstOrDefault(m => m.Index == selected);
            geometry.SetBounds(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
        }
    }

    private void OnPresenceUserStop() => PresenceUserStopRequested?.Invoke();

    /// <summary>
    /// The pump the encoder reads: desktop frames normally, SecureHost frames while the secure
    /// desktop is routed; start, stop and dispose go to the desktop pump.
    /// </summary>
    private sealed class SecureHostRoutedPump : ILabRawVideoPump
    {
        private readonly ILabRawVideoPump _desktop;
        private volatile bool _secureHostActive;

        public SecureHostRoutedPump(ILabRawVideoPump desktop)
        {
            _desktop = desktop;
            _desktop.FrameArrived += frame =>
            {
                if (!_secureHostActive)
                {
                    FrameArrived?.Invoke(frame);
                }
            };
        }

        public event Action<LabRawVideoFrame>? FrameArrived;

        /// <summary>Returns whether the route changed.</summary>
        public bool SetSecureHostActive(bool active)
        {
            var changed = _secureHostActive != active;
            _secureHostActive = active;
            return changed;
        }

        public void PublishSecureHostFrame(LabRawVideoFrame frame)
        {
            if (_secureHostActive)
            {
                FrameArrived?.Invoke(frame);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken = default) => _desktop.StartAsync(cancellationToken);

        public Task StopAsync() => _desktop.StopAsync();

        public ValueTask DisposeAsync() => _desktop.DisposeAsync();
    }
}
