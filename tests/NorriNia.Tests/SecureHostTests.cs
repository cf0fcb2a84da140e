using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Consent;
using NorriNia.SecureHost;

namespace NorriNia.Tests;

/// <summary>
/// SecureHost's start and pipe session against Core's own pipe end, the DesktopHost bridge, the
/// SecureHost-aware media controller, the session-stop audit and the frame-section layout.
/// </summary>
public sealed class SecureHostTests
{
    /// <summary>
    /// One cap for every wait in a test, so a pipe that never answers fails the test instead of
    /// hanging the run.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each row breaks one rule: no parent pid, a pipe name that is not the one for the session id,
    /// or a parent pid of zero. The first value is the exit code SecureHost must return.
    /// </summary>
    [Theory]
    [InlineData(2, "--pipe", "NorriNia.SecureHost.0f8fad5bd9cb469fa16570867728950e", "--session-id", "0f8fad5b-d9cb-469f-a165-70867728950e")]
    [InlineData(3, "--pipe", "NorriNia.SecureHost.other", "--session-id", "0f8fad5b-d9cb-469f-a165-70867728950e", "--parent-pid", "42")]
    [InlineData(4, "--pipe", "NorriNia.SecureHost.0f8fad5bd9cb469fa16570867728950e", "--session-id", "0f8fad5b-d9cb-469f-a165-70867728950e", "--parent-pid", "0")]
    public async Task SecureHostRefusesBadArgumentsWithItsExitCodes(int exitCode, params string[] args)
    {
        Assert.Equal(exitCode, await SecureHostMain.RunAsync(args, NullLoggerFactory.Instance));
    }

    [Fact]
    public async Task SecureHostRunsItsPipeSessionAgainstTheAgentBridge()
    {
        using var cts = new CancellationTokenSource(Budget);
        var ct = cts.Token;
        var sessionId = Guid.NewGuid();
        var pipeName = SecureHostPipe.PipeNameForSession(sessionId);
        // Made before SecureHost starts, so the pipe name exists when SecureHost connects as the
        // client. Only one instance is allowed.
        var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Not awaited here: SecureHost runs its session until the stop below, where its exit code
        // is checked.
        var host = SecureHostMain.RunAsync(
            ["--pipe", pipeName, "--session-id", sessionId.ToString(), "--parent-pid", Environment.ProcessId.ToString()],
            NullLoggerFactory.Instance);
        await server.WaitForConnectionAsync(ct);

        // The handshake SecureHostBridgeFactory runs before it wraps the pipe in the bridge.
        var hello = await SecureHostFrameCodec.ReadAsync(server, ct);
        // The hello echoes the session id and parent pid given on the command line.
        Assert.Equal("securehost.hello", hello?.Type);
        Assert.Equal(sessionId, hello!.Payload!.SessionId);
        Assert.Equal(Environment.ProcessId, hello.Payload.ParentPid);
        await SecureHostFrameCodec.WriteAsync(server, "securehost.hello_ack", new SecureHostIpcPayload { SessionId = sessionId }, ct);

        // An input for another session is ignored: otherwise its input_ack would come before the
        // attach_ack, since SecureHost answers in order.
        await SecureHostFrameCodec.WriteAsync(server, "securehost.input", Move(Guid.NewGuid(), 3), ct);
        await SecureHostFrameCodec.WriteAsync(
            server,
            "securehost.attach",
            new SecureHostIpcPayload
            {
                SessionId = sessionId,
                CaptureSection = SecureHostFrameSection.NameForSession(sessionId),
                SlotBytes = SecureHostFrameSection.MaxSlotBytes,
                CaptureFpsCap = 12,
            },
            ct);
        // Answers come in order, so the first frame read after the attach is its ack.
        var attachAck = await SecureHostFrameCodec.ReadAsync(server, ct);
        Assert.Equal("securehost.attach_ack", attachAck?.Type);
        // Named sections exist only on Windows, so the section the agent named cannot be opened here.
        Assert.False(attachAck!.Payload!.Attached);
        Assert.False(attachAck.Payload.CaptureProbeOk);
        Assert.Equal("capture_section_open_failed", attachAck.Payload.Reason);

        // The same kind of input as above, now for this session, with its own corr id so the ack
        // can be matched to it.
        await SecureHostFrameCodec.WriteAsync(server, "securehost.input", Move(sessionId, 7), ct);
        var inputAck = await SecureHostFrameCodec.ReadAsync(server, ct);
        Assert.Equal("securehost.input_ack", inputAck?.Type);
        Assert.Equal(7, inputAck!.Payload!.CorrId);
        Assert.Equal(SecureHostInputKinds.MouseMove, inputAck.Payload.InputKind);
        // Only that a result was reported is checked, not whether the move took effect.
        Assert.NotNull(inputAck.Payload.Ok);

        // Stop through the agent's bridge; the pipe stays open, so it is the stop that ends SecureHost.
        var bridge = new PipeSecureHostBridge(sessionId, server, LaunchedProcess.CreateTestDouble(4242), NullLogger.Instance, () => null);
        bridge.StartReadLoop();
        await bridge.StopAsync(ct);
        // A stop answered over a still-open pipe ends SecureHost with exit code 0.
        Assert.Equal(0, await host.WaitAsync(ct));
        await bridge.DisposeAsync();
    }

    [Fact]
    public async Task DisposingTheBridgeSendsStopAndEndsSecureHost()
    {
        using var cts = new CancellationTokenSource(Budget);
        var sessionId = Guid.NewGuid();
        // The client end plays SecureHost; no SecureHost process runs in this test.
        var (server, client) = await ConnectAsync(SecureHostPipe.PipeNameForSession(sessionId), cts.Token);
        using var _ = client;
        // A process double that never exits, so the stop wait runs out and the bridge has to
        // terminate it.
        var launched = LaunchedProcess.CreateTestDoubleThatDoesNotExit(4242);
        var bridge = new PipeSecureHostBridge(sessionId, server, launched, NullLogger.Instance, () => null);
        bridge.StartReadLoop();

        await bridge.DisposeAsync();

        // Read only after the dispose has finished: the stop frame was written before that and
        // waits in the pipe.
        var stop = await SecureHostFrameCodec.ReadAsync(client, cts.Token);
        Assert.Equal("securehost.stop", stop?.Type);
        Assert.Equal("session_end", stop!.Payload!.Reason);
        // SecureHost did not exit within the stop wait, so it was terminated.
        Assert.Equal(1, launched.TerminateCallCount);
    }

    [Fact]
    public async Task AnAttachAckWithNoAttachWaitingLeavesTheBridgeDetached()
    {
        using var cts = new CancellationTokenSource(Budget);
        var sessionId = Guid.NewGuid();
        var (server, client) = await ConnectAsync(SecureHostPipe.PipeNameForSession(sessionId), cts.Token);
        using var _ = client;
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The setting is static, so it is reset in finally for the tests that run after this one.
        SessionStopAudit.OverrideLogDirectory = directory;
        try
        {
            // Disposed at the end of the try block, before finally removes the folder.
            await using var bridge = new PipeSecureHostBridge(sessionId, server, LaunchedProcess.CreateTestDouble(4242), NullLogger.Instance, () => null);
            // Continuations run asynchronously, so the test does not resume on the bridge's read
            // loop when the event fires.
            var userStop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            bridge.LocalUserStopRequested += () => userStop.TrySetResult();
            bridge.StartReadLoop();

            // A late ack, as after an attach that timed out; the user_stop behind it shows it was read.
            await SecureHostFrameCodec.WriteAsync(client, "securehost.attach_ack", new SecureHostIpcPayload { SessionId = sessionId, Attached = true }, cts.Token);
            await SecureHostFrameCodec.WriteAsync(client, "securehost.user_stop", new SecureHostIpcPayload { SessionId = sessionId }, cts.Token);
            await userStop.Task.WaitAsync(cts.Token);

            // The late ack found no attach waiting, so it did not mark the bridge attached.
            Assert.False(bridge.IsAttached);
        }
        finally
        {
            SessionStopAudit.OverrideLogDirectory = null;
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task DesktopHostBridgeSendsFramesAndRaisesTheHelpersMessages()
    {
        using var cts = new CancellationTokenSource(Budget);
        var ct = cts.Token;
        var sessionId = Guid.NewGuid();
        var deviceId = Guid.NewGuid();
        var (server, client) = await ConnectAsync(DesktopHostPipe.PipeNameForSession(sessionId), ct);
        var bridge = new PipeDesktopHostBridge(sessionId, server, LaunchedProcess.CreateTestDouble(4242), NullLogger.Instance);
        var inbound = new ConcurrentQueue<DesktopHostInboundMessage>();
        // Set on the disconnect message, which is the last one in the list checked below.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bridge.Inbound += m =>
        {
            inbound.Enqueue(m);
            if (m.Disconnected)
            {
                ended.TrySetResult();
            }
        };
        bridge.StartReadLoop();

        // The codec is passed with spaces around it; the start frame must carry it trimmed.
        await bridge.SendStartAsync(deviceId, [new LabIceServerOptions { Urls = "stun:127.0.0.1:3478" }], ["view"], " h264 ", ct, monitorIndex: 1);
        var start = await DesktopHostFrameCodec.ReadAsync(client, ct);
        Assert.Equal("desktop.start", start?.Type);
        Assert.Equal((sessionId, deviceId, "h264", (int?)1), (start!.Payload!.SessionId, start.Payload.DeviceId, start.Payload.VideoCodec, start.Payload.MonitorIndex));
        Assert.Equal("stun:127.0.0.1:3478", Assert.Single(start.Payload.IceServers!).Urls);

        // A detached SecureHost state never carries a section name to the helper.
        await bridge.SendSecureHostStateAsync(false, ct, SecureHostFrameSection.NameForSession(sessionId), 64, true);
        var state = await DesktopHostFrameCodec.ReadAsync(client, ct);
        Assert.Equal("desktop.securehost_state", state?.Type);
        Assert.Equal((false, null, null), (state!.Payload!.SecureHostAttached, state.Payload.CaptureSection, state.Payload.SlotBytes));

        // Input for another session, with corr id 1. It must never reach Inbound.
        await DesktopHostFrameCodec.WriteAsync(client, "desktop.input", new DesktopHostIpcPayload { SessionId = Guid.NewGuid(), CorrId = 1 }, ct);
        await DesktopHostFrameCodec.WriteAsync(
            client,
            "desktop.input",
            new DesktopHostIpcPayload { SessionId = sessionId, InputKind = "mouse.move", AbsX = 10, AbsY = 20, CorrId = 5 },
            ct);
        // Closing the helper's end ends the bridge's read loop, which raises desktop.end with
        // host_disconnected.
        await client.DisposeAsync();
        await ended.Task.WaitAsync(ct);

        // Exactly two messages: the input for this session and the end. The foreign input is
        // absent.
        Assert.Collection(
            inbound,
            m => Assert.Equal(("desktop.input", 5L, 10, 20), (m.Type, m.CorrId!.Value, m.AbsX!.Value, m.AbsY!.Value)),
            m => Assert.Equal(("desktop.end", "host_disconnected"), (m.Type, m.Reason)));
        Assert.False(bridge.IsAlive);
        await bridge.DisposeAsync();
    }

    [Fact]
    public async Task MediaControllerStartsAndStopsSecureHostAroundTheSession()
    {
        var log = new ConcurrentQueue<string>();
        var coordinator = new Coordinator(log);
        var controller = new SecureHostAwareMediaController(new Inner(log), coordinator);
        var sessionId = Guid.NewGuid();
        var directory = Directory.CreateTempSubdirectory().FullName;
        SessionStopAudit.OverrideLogDirectory = directory;
        try
        {
            await controller.OnConsentAcceptedAsync(sessionId, Guid.NewGuid(), CancellationToken.None);
            // The inner controller accepts first, and only then is SecureHost started.
            Assert.Equal(["inner.accept", "securehost.start"], log);

            // A local Stop in SecureHost is audited, then ends the session and stops SecureHost.
            log.Clear();
            coordinator.RaiseLocalUserStop(sessionId);
            // The event is an Action, so raising it does not await the controller's stop work;
            // Stopped marks when that work reached the coordinator.
            await coordinator.Stopped.Task.WaitAsync(Budget);
            // The session is ended locally before SecureHost is stopped.
            Assert.Equal(["inner.local_end", $"securehost.stop:{sessionId}"], log);
            Assert.EndsWith($"session_id={sessionId} source=securehost.user_stop reason=local_indication result=local_end", File.ReadAllText(SessionStopAudit.ResolveDefaultLogPath()).Trim());

            log.Clear();
            await controller.DisposeAsync();
            coordinator.RaiseLocalUserStop(sessionId);
            // Dispose stops SecureHost with a null session id, which prints as an empty suffix,
            // before the inner controller is disposed. The raise after dispose adds nothing to the
            // log.
            Assert.Equal(["securehost.stop:", "inner.dispose"], log);
        }
        finally
        {
            SessionStopAudit.OverrideLogDirectory = null;
            Directory.Delete(directory, true);
        }
    }

    [Theory]
    [InlineData(SignalingHandleResult.Handled, true)]
    [InlineData(SignalingHandleResult.Ignored, false)]
    public void SessionEndStopsSecureHostOnlyWhenTheSessionEnded(SignalingHandleResult result, bool stops)
    {
        var log = new ConcurrentQueue<string>();
        var controller = new SecureHostAwareMediaController(new Inner(log) { SessionEndResult = result }, new Coordinator(log));
        var sessionId = Guid.NewGuid();

        Assert.Equal(result, controller.HandleSessionEnd(new SessionEndPayload { SessionId = sessionId }, Guid.NewGuid()));
        // Only a Handled session end stops SecureHost for that session.
        Assert.Equal(stops, log.Contains($"securehost.stop:{sessionId}"));
    }

    [Fact]
    public void SessionStopAuditAppendsCompleteRecordsOnly()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // A subfolder not yet created; the one record read below shows that the audit created it.
        SessionStopAudit.OverrideLogDirectory = Path.Combine(directory, "logs");
        try
        {
            var sessionId = Guid.NewGuid();
            // An empty session id and a blank reason are each refused, so only the third call
            // writes a line.
            SessionStopAudit.TryAppend(Guid.Empty, SessionStopAudit.SourceUserStop, "x", "y");
            SessionStopAudit.TryAppend(sessionId, SessionStopAudit.SourceUserStop, " ", "y");
            SessionStopAudit.TryAppendUserStop(sessionId, SessionStopAudit.ResultSent);

            var line = Assert.Single(File.ReadAllLines(SessionStopAudit.ResolveDefaultLogPath()));
            // Everything up to the first space is the timestamp, and the rest must match exactly.
            var timestamp = line[..line.IndexOf(' ')];
            Assert.True(DateTimeOffset.TryParse(timestamp, out _));
            Assert.Equal($" session_id={sessionId} source=securehost.user_stop reason=local_indication result=sent", line[timestamp.Length..]);
        }
        finally
        {
            SessionStopAudit.OverrideLogDirectory = null;
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void FrameSectionLayoutHoldsTwoAlignedSlots()
    {
        // The header struct must marshal to exactly the size the layout reserves for it.
        Assert.Equal(SecureHostFrameSection.SlotHeaderBytes, Marshal.SizeOf<SecureHostSlotHeader>());
        Assert.Equal(SecureHostFrameSection.MaxSectionBytes, SecureHostFrameSection.SectionCapacityBytes(SecureHostFrameSection.MaxSlotBytes));
        // 1001 payload bytes are padded up to 1008.
        Assert.Equal(1008, SecureHostFrameSection.AlignedSlotPayloadBytes(1001));
        // The offsets fit a 64-byte header at the start of each slot: slot 1's header is at 64 +
        // 1008 = 1072, and its pixels are at 1072 + 64 = 1136.
        Assert.Equal(1072, SecureHostFrameSection.SlotHeaderOffset(1, 1001));
        Assert.Equal(1136, SecureHostFrameSection.SlotPixelOffset(1, 1001));
        // Only slots 0 and 1 exist.
        Assert.Throws<ArgumentOutOfRangeException>(() => SecureHostFrameSection.SlotHeaderOffset(2, 1001));
        Assert.Throws<ArgumentOutOfRangeException>(() => SecureHostFrameSection.AlignedSlotPayloadBytes(SecureHostFrameSection.MaxSlotBytes + 1));

        // 8K is scaled to the 3840 width cap with its ratio; a frame taller than the slot cap is refused.
        Assert.True(SecureHostFrameSection.TryComputeSlotBytes(7680, 4320, out var w, out var h, out var stride, out var slotBytes));
        // The stride is 3840 × 4 = 15360 bytes, and the slot holds 2160 such rows, 33,177,600
        // bytes.
        Assert.Equal((3840, 2160, 15360, 15360 * 2160), (w, h, stride, slotBytes));
        Assert.False(SecureHostFrameSection.TryComputeSlotBytes(3840, 2401, out _, out _, out _, out _));
    }

    [Fact]
    public void DisposingTheWriterWipesTheLastFrameFromTheSection()
    {
        // The named section opens on Windows only; an anonymous one of the same size stands in here.
        const int slotBytes = 64;
        var capacity = SecureHostFrameSection.SectionCapacityBytes(slotBytes);
        using var section = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(null, capacity);
        using var agentView = section.CreateViewAccessor(0, capacity);
        // The writer's constructor is not public, so it is called through reflection with the
        // section, a view of it, the slot size and the capacity.
        var writer = (SecureHostFrameSectionWriter)Activator.CreateInstance(
            typeof(SecureHostFrameSectionWriter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
            null,
            [section, section.CreateViewAccessor(0, capacity), slotBytes, capacity],
            null)!;
        // A 2 × 2 frame with an 8-byte stride is 16 bytes, all set to 0xAB.
        Assert.True(writer.TryWriteSlot(0, Enumerable.Repeat((byte)0xAB, 16).ToArray(), 2, 2, 8, 1));

        writer.Dispose();

        // A new map reads as zeros, so only the written frame could leave a nonzero byte. The
        // agent's separate view shows what remains.
        var bytes = new byte[capacity];
        agentView.ReadArray(0, bytes, 0, bytes.Length);
        Assert.All(bytes, b => Assert.Equal(0, b));
    }

    /// <summary>
    /// Slot 2 is out of range. Stride 39 is under 10 × 4 = 40. 30 rows × 40 = 1200 bytes exceed a
    /// 1000-byte slot, while 25 × 40 = 1000 fits exactly.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 2, 2, 8, "bgra32", "invalid_slot_bytes")]
    [InlineData(1000, 2, 2, 2, 8, "bgra32", "invalid_slot")]
    [InlineData(1000, 0, 1, 2, 8, "bgra32", "invalid_dimensions")]
    [InlineData(SecureHostFrameSection.MaxSlotBytes, 0, 3841, 2, 15364, "bgra32", "width_over_cap")]
    [InlineData(SecureHostFrameSection.MaxSlotBytes, 0, 3840, 2401, 15360, "bgra32", "area_over_cap")]
    [InlineData(1000, 1, 10, 2, 39, "bgra32", "stride_too_small")]
    [InlineData(1000, 1, 10, 30, 40, "bgra32", "frame_exceeds_slot")]
    [InlineData(1000, 1, 10, 25, 40, "nv12", "unsupported_format")]
    [InlineData(1000, 1, 10, 25, 40, "bgra32", "")]
    public void CaptureMetaIsCheckedAgainstTheSlot(int slotBytes, int slot, int width, int height, int stride, string format, string reason)
    {
        var ok = SecureHostFrameSection.TryValidateCaptureMeta(slotBytes, slot, width, height, stride, format, out var rejectReason);
        // An empty reason marks the one row that must pass.
        Assert.Equal((reason.Length == 0, reason), (ok, rejectReason));
    }

    private static SecureHostIpcPayload Move(Guid sessionId, long corrId) =>
        new() { SessionId = sessionId, InputKind = SecureHostInputKinds.MouseMove, AbsX = 100, AbsY = 200, CorrId = corrId };

    /// <summary>
    /// The server's wait and the client's connect each need the other, so both run at once.
    /// </summary>
    private static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> ConnectAsync(string pipeName, CancellationToken ct)
    {
        var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(ct), client.ConnectAsync(ct));
        return (server, client);
    }

    private sealed class Inner(ConcurrentQueue<string> log) : IRemoteAssistMediaController, IAsyncDisposable
    {
        public SignalingHandleResult SessionEndResult { get; init; } = SignalingHandleResult.Handled;

        public bool IsMediaActive => true;

        public Task OnConsentAcceptedAsync(Guid sessionId, Guid deviceId, CancellationToken cancellationToken)
        {
            log.Enqueue("inner.accept");
            return Task.CompletedTask;
        }

        public SignalingHandleResult HandleAnswer(WebrtcSdpPayload payload, Guid localDeviceId) => SignalingHandleResult.Ignored;

        public SignalingHandleResult HandleIce(WebrtcIcePayload payload, Guid localDeviceId) => SignalingHandleResult.Ignored;

        public SignalingHandleResult HandleSessionEnd(SessionEndPayload payload, Guid localDeviceId) => SessionEndResult;

        public Task<LocalSessionEndResult> TryLocalEndAsync(Guid sessionId, CancellationToken cancellationToken)
        {
            log.Enqueue("inner.local_end");
            return Task.FromResult(LocalSessionEndResult.Ended);
        }

        public Task<bool> TrySwitchMonitorAsync(Guid sessionId, int monitorIndex, CancellationToken cancellationToken) =>
            Task.FromResult(false);

        public ValueTask DisposeAsync()
        {
            log.Enqueue("inner.dispose");
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Completed by StopAsync, so the test can wait for a stop that the event raise does not await.
    /// </summary>
    private sealed class Coordinator(ConcurrentQueue<string> log) : ISecureHostLifecycleCoordinator
    {
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public event Action<Guid>? LocalUserStopRequested;

        public void RaiseLocalUserStop(Guid sessionId) => LocalUserStopRequested?.Invoke(sessionId);

        public Task TryStartOnAcceptedAsync(Guid sessionId, CancellationToken cancellationToken)
        {
            log.Enqueue("securehost.start");
            return Task.CompletedTask;
        }

        public Task StopAsync(Guid? sessionId, CancellationToken cancellationToken)
        {
            log.Enqueue($"securehost.stop:{sessionId}");
            Stopped.TrySetResult();
            return Task.CompletedTask;
        }
    }
}
