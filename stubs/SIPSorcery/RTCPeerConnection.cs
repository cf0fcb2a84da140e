// Stand-in for SIPSorcery.Net.RTCPeerConnection (SIPSorcery is not served). Peer connections of one
// process find each other through the ICE user fragments in their SDP and the candidates they
// exchange; then their data channels are paired and sent video reaches the other end. There is
// no real ICE, DTLS, SCTP or RTP.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace SIPSorcery.Net;

public class RTCIceServer
{
    public string urls;
    public string username;
    public string credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers;
}

public enum RTCSdpType
{
    answer = 0,
    offer = 1,
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp;
}

public enum SetDescriptionResultEnum
{
    OK,
    Error,
    WrongSdpTypeOfferAfterOffer,
    NoMatchingMediaType,
}

public class RTCIceCandidateInit
{
    public string candidate;
    public string sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCIceCandidate
{
    public string candidate;
    public string sdpMid;
    public ushort sdpMLineIndex;
}

public enum RTCPeerConnectionState
{
    closed,
    failed,
    disconnected,
    @new,
    connected,
}

public class RTCPeerConnection
{
    private static readonly ConcurrentDictionary<string, RTCPeerConnection> Reachable = new(StringComparer.Ordinal);

    /// <summary>Held while two connections are linked or their channels paired, so both locks are taken safely.</summary>
    private static readonly object LinkGate = new();

    private readonly object _gate = new();
    private readonly List<RTCDataChannel> _channels = new();
    private readonly List<MediaStreamTrack> _tracks = new();
    private readonly string _ufrag = Guid.NewGuid().ToString("N")[..8];
    private string _localSdp;
    private string _remoteSdp;
    private string _remoteUfrag;
    private readonly HashSet<string> _candidateUfrags = new(StringComparer.Ordinal);
    private RTCPeerConnection _remote;
    private ushort _nextChannelId;

    public RTCPeerConnection(RTCConfiguration configuration = null)
    {
        // The ICE servers are only checked for a URL; nothing is contacted.
        foreach (var server in configuration?.iceServers ?? new List<RTCIceServer>())
        {
            if (string.IsNullOrWhiteSpace(server.urls))
            {
                throw new ArgumentException("An ICE server has no URL.");
            }
        }
    }

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public event Action<RTCIceCandidate> onicecandidate;

    public event Action<RTCPeerConnectionState> onconnectionstatechange;

    public event Action<RTCDataChannel> ondatachannel;

    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport;

    public event Action<IPEndPoint, uint, byte[], SIPSorceryMedia.Abstractions.VideoFormat> OnVideoFrameReceived;

    public void addTrack(MediaStreamTrack track)
    {
        lock (_gate)
        {
            _tracks.Add(track);
        }
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit init = null)
    {
        RTCDataChannel channel;
        RTCPeerConnection remote;
        lock (_gate)
        {
            var negotiated = init?.negotiated == true;
            var id = negotiated && init.id is { } fixedId ? fixedId : _nextChannelId++;
            channel = new RTCDataChannel(label, id, negotiated);
            _channels.Add(channel);
            remote = _remote;
        }

        // A channel made after the connection is up is paired at once.
        if (remote is not null)
        {
            Task.Run(() => PairChannels(this, remote));
        }

        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = BuildSdp(offer: true) };

    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = BuildSdp(offer: false) };

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        ArgumentNullException.ThrowIfNull(init);
        lock (_gate)
        {
            _localSdp = init.sdp;
        }

        Reachable[_ufrag] = this;
        // Gathering finds one host candidate and reports it after the call returns.
        Task.Run(() => onicecandidate?.Invoke(new RTCIceCandidate
        {
            candidate = $"candidate:1 1 udp 2130706431 127.0.0.1 9 typ host ufrag {_ufrag}",
            sdpMid = "0",
            sdpMLineIndex = 0,
        }));
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        if (init?.sdp is null || !init.sdp.StartsWith("v=0", StringComparison.Ordinal))
        {
            return SetDescriptionResultEnum.Error;
        }

        var ufrag = ReadAttribute(init.sdp, "a=ice-ufrag:");
        if (ufrag is null)
        {
            return SetDescriptionResultEnum.Error;
        }

        lock (_gate)
        {
            if (init.type == RTCSdpType.answer && _localSdp is null)
            {
                return SetDescriptionResultEnum.Error;
            }

            if (init.type == RTCSdpType.offer && _localSdp is not null)
            {
                return SetDescriptionResultEnum.WrongSdpTypeOfferAfterOffer;
            }

            if (_tracks.Count > 0 && !init.sdp.Contains("m=video", StringComparison.Ordinal))
            {
                return SetDescriptionResultEnum.NoMatchingMediaType;
            }

            _remoteUfrag = ufrag;
            _remoteSdp = init.sdp;
        }

        TryConnect();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit init)
    {
        var parts = init?.candidate?.Split(' ');
        if (parts is null || parts.Length < 8 || !parts[0].StartsWith("candidate:", StringComparison.Ordinal))
        {
            throw new ArgumentException("Malformed ICE candidate.");
        }

        // Candidates may come before the remote description; one of another session leads nowhere.
        var ufragAt = Array.IndexOf(parts, "ufrag");
        if (ufragAt < 0 || ufragAt + 1 >= parts.Length)
        {
            return;
        }

        lock (_gate)
        {
            _candidateUfrags.Add(parts[ufragAt + 1]);
        }

        TryConnect();
    }

    /// <summary>Hands one encoded video frame to the remote end, when connected with a video track.</summary>
    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        RTCPeerConnection remote;
        SIPSorceryMedia.Abstractions.VideoFormat format;
        lock (_gate)
        {
            if (_remote is null || _tracks.Count == 0 || _tracks[0].Capabilities.Count == 0)
            {
                return;
            }

            remote = _remote;
            format = _tracks[0].Capabilities[0];
        }

        // The frame reaches the other end whole, on the caller's thread, from a fixed loopback
        // endpoint. A real connection packetizes it into RTP, and the receiver raises this event
        // after reassembly on its own receive thread.
        remote.OnVideoFrameReceived?.Invoke(new IPEndPoint(IPAddress.Loopback, 9), durationRtpUnits, sample, format);
    }

    /// <summary>Sends an RTCP feedback message (for example a picture loss indication) to the remote end.</summary>
    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback)
    {
        RTCPeerConnection remote;
        lock (_gate)
        {
            remote = _remote;
        }

        remote?.OnReceiveReport?.Invoke(
            new IPEndPoint(IPAddress.Loopback, 9), mediaType, new RTCPCompoundPacket { Feedback = feedback });
    }

    public void close()
    {
        RTCPeerConnection remote;
        RTCDataChannel[] channels;
        lock (_gate)
        {
            if (connectionState == RTCPeerConnectionState.closed)
            {
                return;
            }

            connectionState = RTCPeerConnectionState.closed;
            remote = _remote;
            _remote = null;
            channels = _channels.ToArray();
        }

        Reachable.TryRemove(new KeyValuePair<string, RTCPeerConnection>(_ufrag, this));
        foreach (var channel in channels)
        {
            channel.close();
        }

        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
        remote?.OnRemoteClosed();
    }

    private void OnRemoteClosed()
    {
        lock (_gate)
        {
            if (connectionState != RTCPeerConnectionState.connected)
            {
                return;
            }

            connectionState = RTCPeerConnectionState.disconnected;
            _remote = null;
        }

        onconnectionstatechange?.Invoke(RTCPeerConnectionState.disconnected);
    }

    private void TryConnect()
    {
        RTCPeerConnection remote;
        lock (_gate)
        {
            if (_remoteUfrag is null || _localSdp is null || _remote is not null
                || !Reachable.TryGetValue(_remoteUfrag, out remote))
            {
                return;
            }
        }

        // Both ends must know each other's description, and one of them a candidate of the other.
        var self = this;
        lock (LinkGate)
        lock (remote._gate)
        {
            if (remote._remoteUfrag != _ufrag || remote._remote is not null)
            {
                return;
            }

            lock (_gate)
            {
                if (!_candidateUfrags.Contains(_remoteUfrag) && !remote._candidateUfrags.Contains(_ufrag))
                {
                    return;
                }

                _remote = remote;
                remote._remote = self;
                // Both ends go straight from new to connected here; a real connection passes
                // through connecting first.
                connectionState = RTCPeerConnectionState.connected;
                remote.connectionState = RTCPeerConnectionState.connected;
            }
        }

        Task.Run(() =>
        {
            remote.onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
            self.onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
            PairChannels(self, remote);
            PairChannels(remote, self);
        });
    }

    /// <summary>
    /// Opens each channel of <paramref name="from"/> not yet open: a negotiated one with the remote
    /// channel of the same id, any other with a new remote channel announced through ondatachannel.
    /// </summary>
    private static void PairChannels(RTCPeerConnection from, RTCPeerConnection to)
    {
        List<(RTCDataChannel Local, RTCDataChannel Remote, bool Announce)> pairs = new();
        lock (LinkGate)
        lock (from._gate)
        {
            lock (to._gate)
            {
                foreach (var local in from._channels.Where(c => c.readyState == RTCDataChannelState.connecting))
                {
                    if (local.negotiated)
                    {
                        var match = to._channels.FirstOrDefault(c => c.negotiated && c.id == local.id
                            && c.readyState == RTCDataChannelState.connecting);
                        if (match is not null && !pairs.Any(p => ReferenceEquals(p.Remote, match)))
                        {
                            pairs.Add((local, match, false));
                        }
                    }
                    else
                    {
                        var remote = new RTCDataChannel(local.label, local.id ?? 0, negotiated: false);
                        to._channels.Add(remote);
                        pairs.Add((local, remote, true));
                    }
                }
            }
        }

        foreach (var (local, remote, announce) in pairs)
        {
            if (announce)
            {
                to.ondatachannel?.Invoke(remote);
            }

            remote.Open(local);
            local.Open(remote);
        }
    }

    /// <summary>
    /// This SDP has no a=fingerprint or a=setup lines, since no DTLS runs; SDP from a real
    /// connection has both.
    /// </summary>
    private string BuildSdp(bool offer)
    {
        var sb = new StringBuilder();
        sb.Append("v=0\r\n")
            .Append("o=- ").Append(Environment.TickCount64).Append(" 1 IN IP4 127.0.0.1\r\n")
            .Append("s=-\r\nt=0 0\r\n");
        var mid = 0;
        lock (_gate)
        {
            // An answer takes the offered video, receive-only, when it sends none itself.
            if (!offer && _tracks.Count == 0 && _remoteSdp is not null)
            {
                var offered = _remoteSdp.Split("\r\n");
                var video = offered.FirstOrDefault(l => l.StartsWith("m=video", StringComparison.Ordinal));
                if (video is not null)
                {
                    sb.Append(video).Append("\r\nc=IN IP4 0.0.0.0\r\n");
                    AppendIce(sb, mid++);
                    foreach (var line in offered.Where(l => l.StartsWith("a=rtpmap:", StringComparison.Ordinal)))
                    {
                        sb.Append(line).Append("\r\n");
                    }

                    sb.Append("a=recvonly\r\n");
                }
            }

            foreach (var track in _tracks)
            {
                // Dynamic payload types from 96 on, one per format, on the 90 kHz video clock.
                sb.Append("m=video 9 UDP/TLS/RTP/SAVPF ")
                    .Append(string.Join(' ', track.Capabilities.Select((_, i) => 96 + i)))
                    .Append("\r\nc=IN IP4 0.0.0.0\r\n");
                AppendIce(sb, mid++);
                for (var i = 0; i < track.Capabilities.Count; i++)
                {
                    sb.Append("a=rtpmap:").Append(96 + i).Append(' ').Append(track.Capabilities[i].Codec).Append("/90000\r\n");
                }

                sb.Append(track.StreamStatus == MediaStreamStatusEnum.SendOnly ? "a=sendonly\r\n" : "a=sendrecv\r\n");
            }

            if (_channels.Count > 0 || !offer)
            {
                sb.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\n");
                AppendIce(sb, mid);
                sb.Append("a=sctp-port:5000\r\n");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The ICE password is the 8-character user fragment written twice, 16 characters. A real
    /// connection draws a random password, and ICE asks for at least 22 characters.
    /// </summary>
    private void AppendIce(StringBuilder sb, int mid) =>
        sb.Append("a=mid:").Append(mid).Append("\r\na=ice-ufrag:").Append(_ufrag)
            .Append("\r\na=ice-pwd:").Append(_ufrag).Append(_ufrag).Append("\r\n");

    private static string ReadAttribute(string sdp, string prefix) =>
        sdp.Split("\r\n").FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];
}
