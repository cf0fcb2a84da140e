using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Consent;
using NorriNia.Core.Ipc;

namespace NorriNia.Tests;

/// <summary>The Tray's pipe clients against the service's serving code, over real pipes.</summary>
public class PipesTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task AgentStatus_PushedOnConnectAndOnChange_LossReported_ThenReconnects()
    {
        string name = PipeTestServer.NewPipeName();
        var publisher = new AgentStatusPublisher();
        publisher.Publish(new AgentStatusSnapshot { Uid = "12345678", Online = true, Hostname = "pc-1" });
        var server = new AgentStatusPipeServer(publisher, NullLogger.Instance);
        var events = Channel.CreateUnbounded<AgentStatusReceivedEventArgs>();
        var client = new AgentStatusPipeClient(name, TimeSpan.FromMilliseconds(200));
        client.StatusReceived += (_, e) => events.Writer.TryWrite(e);
        bool disposed = false;
        try
        {
            using var stop = new CancellationTokenSource();
            Task serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, stop.Token);
            client.Start();

            var first = await events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.True(first.Connected);
            Assert.Equal("12345678", first.Snapshot!.Uid);

            var sessionId = Guid.NewGuid();
            publisher.SetRemoteAssistState(true, sessionId);
            var second = await events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.True(second.Snapshot!.RemoteAssistActive);
            Assert.Equal(sessionId, second.Snapshot.RemoteAssistSessionId);

            // A new snapshot keeps the session the Tray's stop button acts on.
            publisher.Publish(new AgentStatusSnapshot { Uid = "12345678", Online = false });
            var third = await events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.False(third.Snapshot!.Online);
            Assert.Equal(sessionId, third.Snapshot.RemoteAssistSessionId);

            stop.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving.WaitAsync(Wait));
            var lost = await events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.False(lost.Connected);
            Assert.Null(lost.Snapshot);

            serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
            var again = await events.Reader.ReadAsync().AsTask().WaitAsync(Wait);
            Assert.True(again.Connected);
            Assert.False(again.Snapshot!.Online);

            // The server notices the Tray going away without any status change.
            disposed = true;
            await client.DisposeAsync();
            await serving.WaitAsync(Wait);
        }
        finally
        {
            if (!disposed)
            {
                await client.DisposeAsync();
            }
        }
    }

    [Theory]
    [InlineData(LocalSessionEndResult.Ended, "ended")]
    [InlineData(LocalSessionEndResult.Ignored, "ignored")]
    public async Task SessionStop_AnswersWhatTheMediaControllerDid(LocalSessionEndResult outcome, string expected)
    {
        string name = PipeTestServer.NewPipeName();
        var media = new FakeMediaController { EndResult = outcome };
        var server = new SessionStopPipeServer(media, NullLogger.Instance);
        Task serving = PipeTestServer.ServeOnceAsync(name, server.ServeClientAsync, CancellationToken.None);
        var sessionId = Guid.NewGuid();

        string result = await new SessionStopPipeClient(name).RequestStopAsync(sessionId).WaitAsync(Wait);

        await serving.WaitAsync(Wait);
        Assert.Equal(expected, result);
        Assert.Equal(sessionId, media.EndedSessionId);
    }

    [Fact]
    public async Task UnattendedAccess_GetAndSet_ThroughHandleAndTheSettingsStore()
    {
        string dir = Directory.CreateTempSubdirectory("norrinia-unattended-").FullName;
        ConsentAudit.OverrideLogDirectory = dir;
        try
        {
            string storePath = Path.Combine(dir, "unattended-access.json");
            var media = new FakeMediaController();
            var server = new UnattendedAccessPipeServer(
                new UnattendedAccessSettingsStore(storePath), media, authorizer: null!, NullLogger.Instance);
            string name = PipeTestServer.NewPipeName();
            var client = new UnattendedAccessPipeClient(name);

            // RunAsync needs the ACL pipe (Windows), so one connection is served through Handle here.
            async Task<UnattendedAccessIpcPayload> CallAsync(Func<Task<UnattendedAccessIpcPayload>> call)
            {
                Task serving = PipeTestServer.ServeOnceAsync(name, async (pipe, ct) =>
                {
                    var request = await UnattendedAccessFrameCodec.ReadAsync(pipe, ct);
                    await UnattendedAccessFrameCodec.WriteAsync(pipe, "unattended.state", server.Handle(request!, @"PC\anna"), ct);
                }, CancellationToken.None);
                var reply = await call().WaitAsync(Wait);
                await serving.WaitAsync(Wait);
                return reply;
            }

            var initial = await CallAsync(() => client.GetAsync());
            Assert.Equal(("ok", false), (initial.Result, initial.Enabled));

            var enabled = await CallAsync(() => client.SetAsync(true));
            Assert.Equal(("ok", true), (enabled.Result, enabled.Enabled));
            Assert.True(new UnattendedAccessSettingsStore(storePath).IsEnabled);
            Assert.Contains(@"enabled=true changed_by=PC\anna", File.ReadAllText(Path.Combine(dir, "consent-audit.log")));

            // Switching it on again is refused while a session is live; the reply shows the real flag.
            await CallAsync(() => client.SetAsync(false));
            media.IsMediaActive = true;
            var refused = await CallAsync(() => client.SetAsync(true));
            Assert.Equal(("rejected_session_active", false), (refused.Result, refused.Enabled));
            Assert.False(new UnattendedAccessSettingsStore(storePath).IsEnabled);
        }
        finally
        {
            ConsentAudit.OverrideLogDirectory = null;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(-1, "not json")]
    [InlineData(-1, "{\"type\":\"unattended.bogus\",\"schema_version\":1}")]
    [InlineData(-1, "{\"type\":\"unattended.get\",\"schema_version\":2}")]
    public async Task UnattendedFrameCodec_RejectsBadFrames(int declaredLength, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)(declaredLength < 0 ? body.Length : declaredLength));
        body.CopyTo(frame, 4);

        await Assert.ThrowsAsync<InvalidDataException>(
            () => UnattendedAccessFrameCodec.ReadAsync(new MemoryStream(frame), CancellationToken.None));
    }

    private sealed class FakeMediaController : IRemoteAssistMediaController
    {
        public LocalSessionEndResult EndResult { get; init; }
        public Guid? EndedSessionId { get; private set; }
        public bool IsMediaActive { get; set; }

        public Task<LocalSessionEndResult> TryLocalEndAsync(Guid sessionId, CancellationToken cancellationToken)
        {
            EndedSessionId = sessionId;
            return Task.FromResult(EndResult);
        }

        public Task OnConsentAcceptedAsync(Guid sessionId, Guid deviceId, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public SignalingHandleResult HandleAnswer(WebrtcSdpPayload payload, Guid localDeviceId) => throw new NotSupportedException();

        public SignalingHandleResult HandleIce(WebrtcIcePayload payload, Guid localDeviceId) => throw new NotSupportedException();

        public SignalingHandleResult HandleSessionEnd(SessionEndPayload payload, Guid localDeviceId) => throw new NotSupportedException();

        public Task<bool> TrySwitchMonitorAsync(Guid sessionId, int monitorIndex, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}

/// <summary>A plain pipe server end (no ACL) that hands one connection to a serving method.</summary>
internal static class PipeTestServer
{
    public static string NewPipeName() => "NorriNia.Test." + Guid.NewGuid().ToString("N");

    /// <summary>The pipe is listening when this returns its task, so a client may connect at once.</summary>
    public static Task ServeOnceAsync(string pipeName, Func<Stream, CancellationToken, Task> serve, CancellationToken ct)
    {
        var server = new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        return RunAsync(server, serve, ct);
    }

    private static async Task RunAsync(NamedPipeServerStream server, Func<Stream, CancellationToken, Task> serve, CancellationToken ct)
    {
        await using (server)
        {
            await server.WaitForConnectionAsync(ct);
            await serve(server, ct);
        }
    }
}
