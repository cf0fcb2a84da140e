using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;
using NorriNia.DesktopHost;
using NorriNia.DesktopHost.Capture;
using NorriNia.DesktopHost.Input;
using NorriNia.DesktopHost.Rgb;
using SIPSorcery.Net;

namespace NorriNia.Tests;

/// <summary>
/// The DesktopHost's jobs: its pipe session with the service (the real runtime against Core's
/// bridge), the viewer's data channel, input parsing and RGB refinement. Capture, injection, the
/// chat window and SAS need Windows; the peer gets a capture pump without a desktop here.
/// The capture statics (CaptureSoftScale) are shared with CaptureTests, so both run in its collection.
/// </summary>
[Collection("Test collection for NorriNia.Tests.CaptureTests")]
public sealed class DesktopHostTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// These statics apply to every test in the class. The factory passes the requested monitor
    /// index into the pump, so desktop.start can select it.
    /// </summary>
    static DesktopHostTests()
    {
        // There is no desktop here: the geometry is a fixed 1920x1080 and the pump reports two
        // monitors.
        SipSorceryLabWebRtcPeer.CreateCapture = (_, index) => (new FixedGeometry(), new TwoMonitorPump(index));
        // The unanswered-offer test relies on this. Its second offer ends the session after about
        // 2 s rather than after the default timeout.
        DesktopHostIceRefresh.DefaultRecreateAnswerTimeout = TimeSpan.FromSeconds(2);
    }

    [Fact]
    public async Task Start_OffersAndListsMonitors_AnswerAndIceConnectTheViewer_EndExitsZero()
    {
        await using var host = await HostHarness.StartAsync();
        var offer = await host.StartAndConnectViewerAsync();
        Assert.Contains("m=video", offer.Sdp);
        Assert.Contains("H264/90000", offer.Sdp);

        // A picture loss report from the viewer asks the encoder for a keyframe.
        var keyframes = host.Logs.Count("Encoder keyframe requested");
        host.Viewer.Pc.SendRtcpFeedback(SDPMediaTypesEnum.video, new RTCPFeedback(PSFBFeedbackTypesEnum.PLI));
        Assert.True(await host.Logs.SeenAsync(() => host.Logs.Count("Encoder keyframe requested") > keyframes));

        // Switching to monitor 1 before the query, so the list must report Selected 1 out of the
        // pump's two monitors.
        await host.Bridge.SendSwitchMonitorAsync(1, CancellationToken.None);
        await host.NextAsync("desktop.monitors");
        host.Viewer.Send(MonitorSelectWire.BuildQuery());
        using var list = JsonDocument.Parse(await host.NextViewerAsync(MonitorSelectWire.ListType));
        Assert.True(MonitorSelectWire.TryParseList(list.RootElement, out var monitors));
        Assert.Equal(1, monitors!.Selected);
        Assert.Equal(2, monitors.Items.Count);

        await host.Bridge.SendEndAsync("operator", CancellationToken.None);
        Assert.Equal(0, await host.ExitCodeAsync());
    }

    [Theory]
    [InlineData("av1", 0)]
    [InlineData("h264", 4)]
    public async Task Start_WithAnUnknownCodecOrMonitor_EndsTheHostWithoutAnOffer(string codec, int monitorIndex)
    {
        await using var host = await HostHarness.StartAsync();
        await host.Bridge.SendStartAsync(Guid.NewGuid(), [], ["view"], codec, CancellationToken.None, monitorIndex);

        Assert.Equal(0, await host.ExitCodeAsync());
        Assert.True((await host.NextAsync("desktop.end")).Disconnected);
        Assert.False(host.Received("desktop.offer"));
    }

    [Fact]
    public async Task SecureHostInput_IsForwardedOverThePipe_AndItsAckCompletesTheWait()
    {
        await using var host = await HostHarness.StartAsync();
        // Cached before the peer exists, replayed at desktop.start.
        await host.Bridge.SendSecureHostStateAsync(
            true,
            CancellationToken.None,
            SecureHostFrameSection.NameForSession(host.SessionId),
            1920 * 1080 * 4,
            true);
        await host.StartAndConnectViewerAsync();

        // The service answers each input at once; the forwarder gives up on an ack after 500 ms.
        host.Bridge.Inbound += m =>
        {
            if (m.Type == "desktop.input")
            {
                // The ack echoes the input's CorrId and kind so the host can match it to the
                // pending wait.
                _ = host.Bridge.SendInputAckAsync(m.CorrId!.Value, true, null, m.InputKind, CancellationToken.None);
            }
        };
        var input = await host.SendUntilAsync("desktop.input", """{"v":1,"type":"mouse.move","x":960,"y":540}""");
        Assert.Equal("mouse.move", input.InputKind);
        // Coordinates are scaled to 0..65535 over width-1 and height-1: 960 * 65535 / 1919 = 32785
        // and 540 * 65535 / 1079 = 32797, using integer division.
        Assert.Equal(960 * 65535 / 1919, input.AbsX);
        Assert.Equal(540 * 65535 / 1079, input.AbsY);
        // The move is re-sent until a matched ack is logged; the fifth attempt without one fails
        // the test.
        for (var attempt = 1; !await host.Logs.SeenAsync("desktop.input_ack kind=mouse.move ok=True"); attempt++)
        {
            Assert.True(attempt < 5, "No input ack matched.");
            host.Viewer.Send("""{"v":1,"type":"mouse.move","x":960,"y":540}""");
        }

        // Only the left button reaches the secure desktop; the right one is dropped.
        host.Viewer.Send("""{"v":1,"type":"mouse.button","button":"right","down":true}""");
        host.Viewer.Send("""{"v":1,"type":"mouse.button","button":"left","down":true}""");
        var button = await host.NextAsync("desktop.input");
        // Moves re-sent by the loop above may still be queued ahead of the button.
        while (button.InputKind == "mouse.move")
        {
            button = await host.NextAsync("desktop.input");
        }

        Assert.Equal(("mouse.button", "left", true), (button.InputKind, button.Button, button.Down));

        // A Ctrl+Alt+Del request is no injected input: it still reaches the service.
        host.Viewer.Send(SasWire.BuildRequest());
        await host.NextAsync("desktop.sas");
    }

    [Fact]
    public async Task SasAndElevation_RequestsReachTheService_AndItsResponsesReachTheViewer()
    {
        await using var host = await HostHarness.StartAsync();
        await host.StartAndConnectViewerAsync();

        var elevate = await host.SendUntilAsync(
            "desktop.elevate",
            """{"v":1,"type":"elevation.request","username":" admin ","password":"pw"}""");
        // The username arrives trimmed, the domain defaults to "." and the password is passed
        // through as sent.
        Assert.Equal(("admin", ".", "pw"), (elevate.ElevateUsername, elevate.ElevateDomain, elevate.ElevatePassword));
        await host.Bridge.SendElevateResponseAsync(false, "bad credentials", CancellationToken.None);
        using (var result = JsonDocument.Parse(await host.NextViewerAsync(SipSorceryLabWebRtcPeer.ElevationResultType)))
        {
            Assert.Equal("failed", result.RootElement.GetProperty("status").GetString());
            Assert.Equal("bad credentials", result.RootElement.GetProperty("error").GetString());
        }

        host.Viewer.Send(SasWire.BuildRequest());
        await host.NextAsync("desktop.sas");
        await host.Bridge.SendSasResponseAsync(SasWire.StatusThrottled, CancellationToken.None);
        Assert.Contains("\"throttled\"", await host.NextViewerAsync(SasWire.ResultType));
        // A status the host does not know reaches the viewer as "failed".
        await host.Bridge.SendSasResponseAsync("bogus", CancellationToken.None);
        Assert.Contains("\"failed\"", await host.NextViewerAsync(SasWire.ResultType));
    }

    [Fact]
    public async Task RefreshIce_SendsANewOffer_AndAnUnansweredOfferEndsTheSession()
    {
        await using var host = await HostHarness.StartAsync();
        var first = await host.StartAndConnectViewerAsync();

        // Nobody answers the second offer, so the session ends with the answer-timeout reason
        // after the 2 s set in the static constructor.
        await host.Bridge.SendRefreshIceAsync(
            [new LabIceServerOptions { Urls = "turn:127.0.0.1:3478", Username = "u", Credential = "c" }],
            CancellationToken.None);
        var second = await host.NextAsync("desktop.offer");
        Assert.NotEqual(first.Sdp, second.Sdp);

        var end = await host.NextAsync("desktop.end");
        Assert.Equal(DesktopHostIpcMessageTypes.ReasonIceRecreateAnswerTimeout, end.Reason);
    }

    [Fact]
    public async Task RefreshIce_WithoutServers_EndsTheSessionAsRecreateFailure()
    {
        await using var host = await HostHarness.StartAsync();
        await host.StartAndConnectViewerAsync();

        // An empty server list ends the session as a recreate failure. It is not a disconnect, and
        // the host still exits 0.
        await host.Bridge.SendRefreshIceAsync([], CancellationToken.None);
        var end = await host.NextAsync("desktop.end");
        Assert.Equal(DesktopHostIpcMessageTypes.ReasonIceRecreateFail, end.Reason);
        Assert.False(end.Disconnected);
        Assert.Equal(0, await host.ExitCodeAsync());
    }

    /// <summary>
    /// Boundaries worth keeping: x 16384 passes and 16385 fails, v must be 1, and a key that
    /// disagrees with its vk or scan is rejected.
    /// </summary>
    [Theory]
    [InlineData("""{"v":1,"type":"key","key":"KeyA","down":true}""", true)]
    [InlineData("""{"v":1,"type":"key","key":"KeyA","scan":30,"down":true}""", true)]
    [InlineData("""{"v":1,"type":"key","scan":30,"down":true}""", true)]
    [InlineData("""{"v":1,"type":"key","key":"Meta","down":true}""", false)]
    [InlineData("""{"v":1,"type":"key","key":"KeyR","down":true,"mods":{"meta":true}}""", false)]
    [InlineData("""{"v":1,"type":"key","key":"Delete","down":true,"mods":{"ctrl":true,"alt":true}}""", false)]
    [InlineData("""{"v":1,"type":"key","vk":91,"down":true}""", false)]
    [InlineData("""{"v":1,"type":"key","scan":347,"down":true}""", false)]
    [InlineData("""{"v":1,"type":"key","key":"KeyA","vk":66,"down":true}""", false)]
    [InlineData("""{"v":1,"type":"key","key":"KeyA","scan":31,"down":true}""", false)]
    [InlineData("""{"v":1,"type":"mouse.move","x":16384,"y":0}""", true)]
    [InlineData("""{"v":1,"type":"mouse.move","x":16385,"y":0}""", false)]
    [InlineData("""{"v":2,"type":"mouse.move","x":1,"y":1}""", false)]
    [InlineData("""{"v":1,"type":"mouse.wheel","delta":-2401}""", false)]
    [InlineData("""{"v":1,"type":"quality.set","max_width":1000}""", false)]
    [InlineData("""{"v":1,"type":"command","name":"lock"}""", true)]
    [InlineData("""{"v":1,"type":"command","name":"shutdown"}""", false)]
    [InlineData("""{"v":1,"type":"monitor.select","index":4}""", false)]
    [InlineData("""{"v":1,"type":"net.feedback","t":1,"interval_ms":500,"recv_kbps":900,"loss_pm":1001,"rtt_ms":-1,"queue_ms":0}""", false)]
    [InlineData("""{"v":1,"type":"elevation.request","username":"u","password":" "}""", false)]
    public void InputParser_AppliesTheWireRulesAndTheKeyMap(string json, bool accepted)
    {
        Assert.Equal(accepted, LabInputWireParser.TryParse(json, out var evt));
        // evt is non-null exactly when the message is accepted.
        Assert.Equal(accepted, evt is not null);
    }

    [Fact]
    public void InputParser_CapsTextlessMessagesAt512Bytes()
    {
        // The 520-char pad alone exceeds the 512-byte cap. The 1000-char chat passes because the
        // cap applies only to messages without text.
        var padded = "{\"v\":1,\"type\":\"sas\",\"pad\":\"" + new string('x', 520) + "\"}";
        Assert.False(LabInputWireParser.TryParse(padded, out _));
        var chat = "{\"v\":1,\"type\":\"chat\",\"text\":\"" + new string('x', 1000) + "\"}";
        Assert.True(LabInputWireParser.TryParse(chat, out _));
    }

    [Fact]
    public async Task RgbRefinement_CapsAndAck_ThenASnapshotReassemblesBitIdentical_AndIsNotResent()
    {
        var (hostPc, viewerPc) = (new RTCPeerConnection(), new RTCPeerConnection());
        // Negotiated with a fixed id on both peers, so each side creates the channel itself before
        // connecting.
        var init = new RTCDataChannelInit { negotiated = true, id = RgbRefinementWire.NegotiatedStreamId };
        await using var rgb = new RgbRefinementHostController(NullLogger.Instance, TimeSpan.FromMilliseconds(50));
        rgb.AttachDataChannel(await hostPc.createDataChannel(RgbRefinementWire.Label, init));
        var viewer = await viewerPc.createDataChannel(RgbRefinementWire.Label, init);
        var received = Channel.CreateUnbounded<byte[]>();
        viewer.onmessage += (_, _, data) => received.Writer.TryWrite(data);
        await ConnectAsync(hostPc, viewerPc);

        // Handshake order: the host sends caps, the viewer sends caps, the host acks, the viewer
        // acks. Only after that can frames produce a snapshot.
        Assert.Equal(RgbRefinementWire.TypeCaps, (await ReadRgbAsync(received)).Type);
        var caps = new byte[RgbRefinementWire.CapsMessageBytes];
        Assert.True(RgbRefinementWire.TryWriteCaps(caps, 1, 0, out _));
        viewer.send(caps, 0, caps.Length);
        Assert.Equal(RgbRefinementWire.TypeCapsAck, (await ReadRgbAsync(received)).Type);
        Assert.True(RgbRefinementWire.TryWriteCapsAck(caps, 1, 0, out _));
        viewer.send(caps, 0, caps.Length);

        // 300 * 200 * 4 = 240,000 bytes of seeded random data, so every run sends the same
        // content.
        var pixels = new byte[300 * 200 * 4];
        new Random(7).NextBytes(pixels);
        using var feed = new CancellationTokenSource();
        var feeding = Task.Run(async () =>
        {
            while (!feed.IsCancellationRequested)
            {
                rgb.OnCursorFreeDesktopFrame(new LabRawVideoFrame(pixels, 300, 200, 83), 300, 200);
                await Task.Delay(10);
            }
        });

        RgbRefinementMessage message;
        // Messages before SnapshotBegin are skipped.
        do
        {
            message = await ReadRgbAsync(received);
        }
        while (message.Type != RgbRefinementWire.TypeSnapshotBegin);

        var surface = new byte[pixels.Length];
        var tiles = new Dictionary<ushort, List<RgbRefinementMessage>>();
        while ((message = await ReadRgbAsync(received)).Type == RgbRefinementWire.TypeTileChunk)
        {
            var header = message.TileChunk!.Value;
            // Chunks are grouped per tile and joined in ChunkIndex order, because arrival order is
            // not assumed.
            var chunks = tiles.TryGetValue(header.TileId, out var list) ? list : tiles[header.TileId] = new();
            chunks.Add(message);
            if (chunks.Count == header.ChunkCount)
            {
                var encoded = chunks.OrderBy(c => c.TileChunk!.Value.ChunkIndex).SelectMany(c => c.Payload.ToArray()).ToArray();
                Assert.True(RgbTileCodec.TryDecompressTile(header.Compression, encoded, header.UncompressedSize, out var tile));
                Assert.Equal(header.Crc32, RgbTileCodec.ComputeCrc32(tile));
                RgbTileCodec.BlitTile(surface, 300, 200, header.X, header.Y, header.Width, header.Height, tile, header.RowStride);
            }
        }

        Assert.Equal(RgbRefinementWire.TypeSnapshotEnd, message.Type);
        // Every tile of the 300x200 frame arrived, and the reassembled surface is byte-identical
        // to the source.
        Assert.Equal(RgbTileCodec.CountTiles(300, 200), tiles.Count);
        Assert.Equal(pixels, surface);

        // Unchanged frames go on arriving, but the same content is not sent again.
        await Task.Delay(600);
        await feed.CancelAsync();
        await feeding;
        while (received.Reader.TryRead(out var late))
        {
            Assert.True(RgbRefinementWire.TryParse(late, out var lateMessage));
            Assert.NotEqual(RgbRefinementWire.TypeSnapshotBegin, lateMessage.Type);
        }

        hostPc.close();
        viewerPc.close();
    }

    private static async Task<RgbRefinementMessage> ReadRgbAsync(Channel<byte[]> received)
    {
        using var timeout = new CancellationTokenSource(Wait);
        var data = await received.Reader.ReadAsync(timeout.Token);
        Assert.True(RgbRefinementWire.TryParse(data, out var message));
        return message;
    }

    private static async Task ConnectAsync(RTCPeerConnection offerer, RTCPeerConnection answerer)
    {
        // Only the offerer's first candidate is relayed, which is enough on loopback.
        var candidate = new TaskCompletionSource<RTCIceCandidate>(TaskCreationOptions.RunContinuationsAsynchronously);
        offerer.onicecandidate += c => candidate.TrySetResult(c);
        var offer = offerer.createOffer();
        await offerer.setLocalDescription(offer);
        Assert.Equal(SetDescriptionResultEnum.OK, answerer.setRemoteDescription(offer));
        var answer = answerer.createAnswer();
        await answerer.setLocalDescription(answer);
        Assert.Equal(SetDescriptionResultEnum.OK, offerer.setRemoteDescription(answer));
        var c = await candidate.Task.WaitAsync(Wait);
        answerer.addIceCandidate(new RTCIceCandidateInit { candidate = c.candidate, sdpMid = c.sdpMid, sdpMLineIndex = c.sdpMLineIndex });
    }

    /// <summary>The service's end: Core's bridge on a plain pipe, the real runtime on the other end, and a viewer peer.</summary>
    private sealed class HostHarness : IAsyncDisposable
    {
        private readonly ConcurrentDictionary<string, Channel<DesktopHostInboundMessage>> _inbound = new();
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Holds -1 until StartAsync starts the runtime.
        /// </summary>
        private Task<int> _run = Task.FromResult(-1);

        private HostHarness()
        {
        }

        public Guid SessionId { get; } = Guid.NewGuid();

        public PipeDesktopHostBridge Bridge { get; private set; } = null!;

        public ViewerEnd Viewer { get; } = new();

        public LogCapture Logs { get; } = new();

        public static async Task<HostHarness> StartAsync()
        {
            var harness = new HostHarness();
            var pipeName = DesktopHostPipe.PipeNameForSession(harness.SessionId);
            // The pipe exists before the runtime starts, so the runtime has something to connect
            // to.
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var loggers = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Debug).AddProvider(harness.Logs));
            harness._run = Task.Run(() => DesktopHostRuntime.RunAsync(pipeName, harness.SessionId, loggers, harness._cts.Token));
            await server.WaitForConnectionAsync().WaitAsync(Wait);
            harness.Bridge = new PipeDesktopHostBridge(harness.SessionId, server, LaunchedProcess.CreateTestDouble(4242), NullLogger.Instance);
            // Subscribed before StartReadLoop so no early message is lost. Each type gets its own
            // unbounded queue.
            harness.Bridge.Inbound += m => harness.Queue(m.Type).Writer.TryWrite(m);
            harness.Bridge.StartReadLoop();
            return harness;
        }

        /// <summary>desktop.start, then the viewer answers the offer and both sides trade candidates.</summary>
        public async Task<DesktopHostInboundMessage> StartAndConnectViewerAsync()
        {
            await Bridge.SendStartAsync(Guid.NewGuid(), [new LabIceServerOptions { Urls = "stun:127.0.0.1:3478" }], ["view", "input"], null, CancellationToken.None);
            var offer = await NextAsync("desktop.offer");
            // The monitor list that follows the offer is consumed here, so later waits see only
            // new lists.
            await NextAsync("desktop.monitors");
            // The handler is attached before setLocalDescription so no viewer candidate is missed.
            Viewer.Pc.onicecandidate += c => _ = Bridge.SendIceAsync(c.candidate, c.sdpMid, c.sdpMLineIndex, CancellationToken.None);
            Assert.Equal(SetDescriptionResultEnum.OK, Viewer.Pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.Sdp }));
            var answer = Viewer.Pc.createAnswer();
            await Viewer.Pc.setLocalDescription(answer);
            await Bridge.SendAnswerAsync(answer.sdp, CancellationToken.None);
            var ice = await NextAsync("desktop.ice");
            // A missing SdpMLineIndex is taken as 0.
            Viewer.Pc.addIceCandidate(new RTCIceCandidateInit { candidate = ice.Candidate, sdpMid = ice.SdpMid, sdpMLineIndex = (ushort)(ice.SdpMLineIndex ?? 0) });
            await Viewer.Opened.Task.WaitAsync(Wait);
            return offer;
        }

        public async Task<DesktopHostInboundMessage> NextAsync(string type)
        {
            using var timeout = new CancellationTokenSource(Wait);
            return await Queue(type).Reader.ReadAsync(timeout.Token);
        }

        /// <summary>Repeats a viewer message until the host relays it: input stays disarmed until video runs.</summary>
        public async Task<DesktopHostInboundMessage> SendUntilAsync(string type, string viewerJson)
        {
            // Each 1 s poll re-sends the message. Once the overall deadline passes, the
            // cancellation propagates and fails the caller.
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                Viewer.Send(viewerJson);
                using var poll = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                try
                {
                    return await Queue(type).Reader.ReadAsync(poll.Token);
                }
                catch (OperationCanceledException) when (DateTime.UtcNow < deadline)
                {
                }
            }
        }

        public async Task<string> NextViewerAsync(string type)
        {
            using var timeout = new CancellationTokenSource(Wait);
            while (true)
            {
                // Viewer messages of other types are read and dropped.
                var json = await Viewer.Messages.Reader.ReadAsync(timeout.Token);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.GetProperty("type").GetString() == type)
                {
                    return json;
                }
            }
        }

        public Task<int> ExitCodeAsync() => _run.WaitAsync(Wait);

        /// <summary>
        /// Only counts messages still queued; one already taken by NextAsync does not count.
        /// </summary>
        public bool Received(string type) => _inbound.TryGetValue(type, out var queue) && queue.Reader.Count > 0;

        public async ValueTask DisposeAsync()
        {
            // The bridge is disposed before the runtime is cancelled. Exceptions from the run are
            // ignored here.
            await Bridge.DisposeAsync();
            await _cts.CancelAsync();
            try
            {
                await _run.WaitAsync(Wait);
            }
            catch (Exception)
            {
                // A test that cares about the exit code awaits it itself.
            }

            Viewer.Pc.close();
        }

        private Channel<DesktopHostInboundMessage> Queue(string type) =>
            _inbound.GetOrAdd(type, _ => Channel.CreateUnbounded<DesktopHostInboundMessage>());
    }

    private sealed class ViewerEnd
    {
        private RTCDataChannel? _input;

        public ViewerEnd()
        {
            Pc.ondatachannel += channel =>
            {
                // The host opens a single channel, and it is the one used for sending.
                _input = channel;
                channel.onmessage += (_, _, data) => Messages.Writer.TryWrite(Encoding.UTF8.GetString(data));
                channel.onopen += () => Opened.TrySetResult();
            };
        }

        public RTCPeerConnection Pc { get; } = new();

        public Channel<string> Messages { get; } = Channel.CreateUnbounded<string>();

        public TaskCompletionSource Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Send(string json) => _input!.send(json);
    }

    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> _lines = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Every level is captured, but only as the formatted message.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            _lines.Enqueue(formatter(state, exception));

        public int Count(string text) => _lines.Count(l => l.Contains(text, StringComparison.Ordinal));

        public Task<bool> SeenAsync(string text) => SeenAsync(() => Count(text) > 0);

        public async Task<bool> SeenAsync(Func<bool> condition)
        {
            // Three seconds is well under Wait. On timeout this returns false instead of throwing,
            // so callers can retry or assert.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                await Task.Delay(20);
            }

            return true;
        }

        public void Dispose()
        {
        }
    }

    private sealed class FixedGeometry : IPrimaryMonitorGeometry
    {
        public (int Left, int Top, int Width, int Height) GetBounds() => (0, 0, 1920, 1080);
    }

    /// <summary>A capture pump with two monitors and no desktop behind it.</summary>
    private sealed class TwoMonitorPump(int selected) : ILabRawVideoPump, ILabMonitorSwitchable
    {
        public event Action<LabRawVideoFrame>? FrameArrived;

        public int SelectedMonitorIndex { get; private set; } = selected;

        public IReadOnlyList<LabMonitorBounds> GetMonitors() =>
        [
            new LabMonitorBounds(0, 0, 0, 1920, 1080, true),
            new LabMonitorBounds(1, 1920, 0, 1280, 1024, false),
        ];

        public bool TrySwitchMonitor(int monitorIndex)
        {
            // The index is only accepted if it is valid for the two monitors this pump reports.
            if (!LabMonitorCatalog.IsValidIndex(monitorIndex, 2))
            {
                return false;
            }

            SelectedMonitorIndex = monitorIndex;
            return true;
        }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            // One 64x36 frame at start; the pump produces no frames after that.
            FrameArrived?.Invoke(new LabRawVideoFrame(new byte[64 * 36 * 4], 64, 36, 83));
            return Task.CompletedTask;
        }

        public Task StopAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
