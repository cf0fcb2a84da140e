/*
 * Contract for the support ticket service calls; each call takes the device agent token and an
 * optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Rest;

namespace NorriNia.Core.SupportTickets;

/// <summary>
/// HTTP-клієнт для створення заявки з токеном пристрою.
/// </summary>
public interface ISupportTicketClient
{
    /// <summary>
    /// Each create carries an idempotency key; the device snapshot and attachments are optional,
    /// and attachments arrive as SupportTicketAttachmentPathValidator.ValidatedAttachment entries.
    /// </summary>
    Task<SupportTicketClientResult> CreateAsync(
        string agentToken,
        string idempotencyKey,
        string body,
        string? contact,
        string requestKind,
        SupportTicketDeviceSnapshot? deviceSnapshot = null,
        IReadOnlyList<SupportTicketAttachmentPathValidator.ValidatedAttachment>? attachments = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches ticket context with only the agent token as input.
    /// </summary>
    Task<SupportTicketContextClientResult> GetContextAsync(
        string agentToken,
        CancellationToken cancellationToken = default);
}
