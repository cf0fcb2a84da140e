using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.SupportTickets;

namespace NorriNia.Core.Ipc;

/// <summary>
/// SYSTEM-hosted end of <see cref="SupportTicketPipe"/>: one request per connection. A create is
/// validated (<see cref="SupportTicketFrameCodec.ValidateCreatePayload"/>, then the attachments
/// under the interactive user's staging folder), sent through <see cref="ISupportTicketClient"/>
/// with the agent token, and answered with the client's result; a context request likewise.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SupportTicketPipeServer
{
    private const int MaxInstances = 2;

    private readonly ISupportTicketClient _client;
    private readonly Func<string?> _agentToken;
    private readonly Func<SecurityIdentifier?> _interactiveUserSid;
    private readonly ILogger _logger;

    /// <param name="agentToken">The device's agent token (DeviceIdentity.AgentToken); blank before enrollment.</param>
    /// <param name="interactiveUserSid">The signed-in user whose LocalAppData holds the staged attachments.</param>
    public SupportTicketPipeServer(
        ISupportTicketClient client,
        Func<string?> agentToken,
        Func<SecurityIdentifier?> interactiveUserSid,
        ILogger logger)
    {
        _client = client;
        _agentToken = agentToken;
        _interactiveUserSid = interactiveUserSid;
        _logger = logger;
    }

    /// <summary>Accept loop with the unattended-access DACL, one client at a time.</summary>
    public Task RunAsync(CancellationToken stoppingToken) =>
        AclPipeServerLoop.RunAsync(
            SupportTicketPipe.PipeName,
            MaxInstances,
            SupportTicketPipe.MaxFrameBytes,
            concurrent: false,
            ServeClientAsync,
            _logger,
            stoppingToken);

    /// <summary>
    /// Serves one connected client. A client that sends nothing, or a result type, gets no reply.
    /// </summary>
    public async Task ServeClientAsync(Stream pipe, CancellationToken stoppingToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        linked.CancelAfter(SupportTicketPipe.RequestTimeout);

        var request = await SupportTicketFrameCodec.ReadAsync(pipe, linked.Token).ConfigureAwait(false);
        if (request is null)
        {
            return;
        }

        if (string.Equals(request.Type, SupportTicketIpcMessageTypes.Create, StringComparison.Ordinal))
        {
            var result = await CreateAsync(request.Payload, linked.Token).ConfigureAwait(false);
            _logger.LogInformation("Support ticket create answered status={Status}.", result.Status);
            await SupportTicketFrameCodec.WriteAsync(pipe, SupportTicketIpcMessageTypes.CreateResult, result, linked.Token)
                .ConfigureAwait(false);
        }
        else if (string.Equals(request.Type, SupportTicketIpcMessageTypes.Context, StringComparison.Ordinal))
        {
            var result = await GetContextAsync(request.Payload, linked.Token).ConfigureAwait(false);
            await SupportTicketFrameCodec.WriteAsync(pipe, SupportTicketIpcMessageTypes.ContextResult, result, linked.Token)
                .ConfigureAwait(false);
        }
    }

    private async Task<SupportTicketIpcPayload> CreateAsync(SupportTicketIpcPayload? payload, CancellationToken ct)
    {
        string clientRequestId = payload?.ClientRequestId.Trim() ?? string.Empty;
        IReadOnlyList<SupportTicketAttachmentPathValidator.ValidatedAttachment> attachments = [];
        // The staged files are read only once the metadata has passed.
        string? error = SupportTicketFrameCodec.ValidateCreatePayload(payload)
            ?? SupportTicketAttachmentPathValidator.ValidateAndRead(
                clientRequestId, payload!.Attachments, _interactiveUserSid(), out attachments);
        if (error is not null)
        {
            return SupportTicketClientResult.Failed(0, error).ToIpcPayload(clientRequestId);
        }

        string? token = _agentToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return SupportTicketClientResult.Failed(0, SupportTicketIpcStatuses.DeviceNotBound).ToIpcPayload(clientRequestId);
        }

        var result = await _client.CreateAsync(
            token,
            clientRequestId,
            payload!.Body!.Trim(),
            string.IsNullOrWhiteSpace(payload.Contact) ? null : payload.Contact.Trim(),
            payload.RequestKind ?? string.Empty,
            deviceSnapshot: null,
            attachments,
            ct).ConfigureAwait(false);
        return result.ToIpcPayload(clientRequestId);
    }

    private async Task<SupportTicketIpcPayload> GetContextAsync(SupportTicketIpcPayload? payload, CancellationToken ct)
    {
        string clientRequestId = payload?.ClientRequestId.Trim() ?? string.Empty;
        string? error = SupportTicketFrameCodec.ValidateContextPayload(payload);
        if (error is not null)
        {
            return SupportTicketContextClientResult.Failed(0, error).ToIpcPayload(clientRequestId);
        }

        string? token = _agentToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return SupportTicketContextClientResult.Failed(0, SupportTicketIpcStatuses.DeviceNotBound).ToIpcPayload(clientRequestId);
        }

        var result = await _client.GetContextAsync(token, ct).ConfigureAwait(false);
        return result.ToIpcPayload(clientRequestId);
    }
}
