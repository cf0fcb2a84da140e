/*
 * Sends support-ticket requests from the tray to the service over a local named pipe, one request
 * per connection. CreateAsync and GetContextAsync each open a pipe through ConnectAsync, build a
 * request payload and validate it with SupportTicketFrameCodec. Each then writes one frame and
 * reads one reply, whose type must match the expected result type. A single linked token bounded
 * by RequestTimeout covers connecting, writing and reading, while ConnectTimeout separately limits
 * the connect step. Local validation failures come back as a payload with Status and ErrorCode set
 * rather than as an exception, while protocol problems throw InvalidDataException.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Contracts = NorriNia.Contracts;
using NorriNia.Core.Ipc;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Rest;

namespace NorriNia.Core.Ipc;

/// <summary>Named-pipe client — tray submits normalized ticket drafts to the service.</summary>
public sealed class SupportTicketPipeClient
{
    private readonly ILogger _logger;
    private readonly string _pipeName;

    public SupportTicketPipeClient(ILogger? logger = null)
        : this(SupportTicketPipe.PipeName, logger)
    {
    }

    /// <summary>
    /// Lets a different pipe name be used inside the assembly. A null logger falls back to
    /// NullLogger, so the logging calls need no null checks.
    /// </summary>
    internal SupportTicketPipeClient(string pipeName, ILogger? logger = null)
    {
        _pipeName = pipeName;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<SupportTicketIpcPayload> CreateAsync(
        string clientRequestId,
        string body,
        string? contact,
        string requestKind,
        IReadOnlyList<SupportTicketIpcAttachment>? attachments = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRequestId);
        ArgumentNullException.ThrowIfNull(body);

        // Linking keeps the caller's cancellation in force while adding the RequestTimeout
        // deadline for the whole exchange.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SupportTicketPipe.RequestTimeout);
        // The pipe is connected before validation runs, so even a request that fails local checks
        // needs the service to accept a connection. The pipe is disposed when the method returns.
        await using var pipe = await ConnectAsync(timeout.Token).ConfigureAwait(false);

        // A blank contact becomes null and an empty attachment list becomes null, so validation
        // only sees supplied values. The body is sent as given; only a trimmed copy of it is
        // length-checked.
        var request = new SupportTicketIpcPayload
        {
            ClientRequestId = clientRequestId.Trim(),
            RequestKind = SupportTicketRequestKinds.NormalizeOrDefault(requestKind),
            Body = body,
            Contact = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim(),
            Attachments = attachments is { Count: > 0 } ? attachments.ToList() : null
        };

        string? validationError = SupportTicketFrameCodec.ValidateCreatePayload(request);
        if (validationError is not null)
        {
            // Nothing is written to the pipe in this case, and the error code fills both Status
            // and ErrorCode.
            return new SupportTicketIpcPayload
            {
                ClientRequestId = request.ClientRequestId,
                Status = validationError,
                ErrorCode = validationError
            };
        }

        await SupportTicketFrameCodec.WriteAsync(
            pipe,
            "support_ticket.create",
            request,
            timeout.Token).ConfigureAwait(false);

        SupportTicketIpcEnvelope response = await SupportTicketFrameCodec.ReadAsync(pipe, timeout.Token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Support-ticket pipe closed before result.");

        // The comparison is ordinal, so the reply type must match exactly, including case.
        if (!string.Equals(response.Type, "support_ticket.create.result", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Expected support_ticket.create.result, got '{response.Type}'.");
        }

        SupportTicketIpcPayload payload = response.Payload
            ?? throw new InvalidDataException("support_ticket.create.result payload is missing.");

        // A reply without a status is treated as a protocol error rather than returned.
        if (string.IsNullOrWhiteSpace(payload.Status))
        {
            throw new InvalidDataException("support_ticket.create.result payload.status is missing.");
        }

        // Only lengths, counts and presence flags are logged, never the body, contact, ticket
        // number or URL text.
        _logger.LogInformation(
            "Tray support-ticket result status={Status} body_len={BodyLen} has_contact={HasContact} kind={Kind} attachment_count={AttachCount} ticket_number_present={HasTicket} url_present={HasUrl}.",
            payload.Status,
            body.Length,
            !string.IsNullOrWhiteSpace(contact),
            request.RequestKind,
            attachments?.Count ?? 0,
            !string.IsNullOrWhiteSpace(payload.TicketNumber),
            !string.IsNullOrWhiteSpace(payload.Url));

        return payload;
    }

    public async Task<SupportTicketIpcPayload> GetContextAsync(
        string clientRequestId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRequestId);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SupportTicketPipe.RequestTimeout);
        await using var pipe = await ConnectAsync(timeout.Token).ConfigureAwait(false);

        var request = new SupportTicketIpcPayload { ClientRequestId = clientRequestId.Trim() };
        string? validationError = SupportTicketFrameCodec.ValidateContextPayload(request);
        if (validationError is not null)
        {
            // Besides Status and ErrorCode, Online is set to false on this local failure result.
            return new SupportTicketIpcPayload
            {
                ClientRequestId = request.ClientRequestId,
                Status = validationError,
                ErrorCode = validationError,
                Online = false
            };
        }

        await SupportTicketFrameCodec.WriteAsync(
            pipe,
            "support_ticket.context",
            request,
            timeout.Token).ConfigureAwait(false);

        SupportTicketIpcEnvelope response = await SupportTicketFrameCodec.ReadAsync(pipe, timeout.Token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Support-ticket pipe closed before context result.");

        if (!string.Equals(response.Type, "support_ticket.context.result", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Expected support_ticket.context.result, got '{response.Type}'.");
        }

        SupportTicketIpcPayload payload = response.Payload
            ?? throw new InvalidDataException("support_ticket.context.result payload is missing.");

        // Unlike CreateAsync, this method returns the context reply without checking that Status
        // is present.
        _logger.LogInformation(
            "Tray support-ticket context status={Status} device_bound={Bound} requester_resolved={Resolved}.",
            payload.Status,
            payload.DeviceBound,
            payload.RequesterResolved);

        return payload;
    }

    private async Task<NamedPipeClientStream> ConnectAsync(CancellationToken ct)
    {
        // The "." server name targets the local machine, and Asynchronous lets the awaited reads
        // and writes use asynchronous I/O.
        var pipe = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        _logger.LogInformation("Tray connecting to support-ticket pipe {PipeName}.", _pipeName);

        try
        {
            // Waits at most ConnectTimeout, and the request token can end the wait sooner. A
            // timeout throws TimeoutException.
            await pipe.ConnectAsync((int)SupportTicketPipe.ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            // On any failure the unconnected pipe is disposed before the exception is rethrown; on
            // success the caller owns the pipe and disposes it.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
