using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Consent;

namespace NorriNia.Core.Ipc;

/// <summary>
/// SYSTEM-hosted pipe on which the Tray ends the remote-assist session: one <c>session.stop</c>
/// per connection, answered with <c>session.stop.result</c> ended or ignored.
/// </summary>
public sealed class SessionStopPipeServer
{
    private const int MaxInstances = 2;

    private readonly IRemoteAssistMediaController _media;
    private readonly ILogger _logger;

    public SessionStopPipeServer(IRemoteAssistMediaController media, ILogger logger)
    {
        _media = media;
        _logger = logger;
    }

    /// <summary>Accept loop with the unattended-access DACL, one client at a time.</summary>
    [SupportedOSPlatform("windows")]
    public Task RunAsync(CancellationToken stoppingToken) =>
        AclPipeServerLoop.RunAsync(
            SessionStopPipe.PipeName,
            MaxInstances,
            SessionStopPipe.MaxFrameBytes,
            concurrent: false,
            ServeClientAsync,
            _logger,
            stoppingToken);

    /// <summary>Serves one connected client: reads the request, ends the session, answers.</summary>
    public async Task ServeClientAsync(Stream pipe, CancellationToken stoppingToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        linked.CancelAfter(SessionStopPipe.RequestTimeout);

        var request = await SessionStopFrameCodec.ReadAsync(pipe, linked.Token).ConfigureAwait(false);
        if (request is null)
        {
            return;
        }

        var result = LocalSessionEndResult.Ignored;
        Guid sessionId = request.Payload?.SessionId ?? Guid.Empty;
        // A result frame or a request without a payload asks for nothing, so nothing is ended.
        if (string.Equals(request.Type, SessionStopIpcMessageTypes.SessionStop, StringComparison.Ordinal)
            && request.Payload is not null)
        {
            result = await _media.TryLocalEndAsync(sessionId, linked.Token).ConfigureAwait(false);
        }

        _logger.LogInformation("Local session stop for {SessionId}: {Result}.", sessionId, result);
        await SessionStopFrameCodec.WriteAsync(
            pipe,
            SessionStopIpcMessageTypes.SessionStopResult,
            new SessionStopIpcPayload
            {
                SessionId = sessionId,
                Result = result == LocalSessionEndResult.Ended ? SessionStopIpcResults.Ended : SessionStopIpcResults.Ignored
            },
            linked.Token).ConfigureAwait(false);
    }
}
