namespace NorriNia.Contracts.Ipc;

/// <summary>Support ticket IPC message types.</summary>
public static class SupportTicketIpcMessageTypes
{
    public const string Create = "support_ticket.create";
    public const string CreateResult = "support_ticket.create.result";

    /// <summary>Prefill-Kontext (UID, Hostname) vom Dienst holen.</summary>
    public const string Context = "support_ticket.context";
    public const string ContextResult = "support_ticket.context.result";

    /// <summary>
    /// Ordinal comparison, so case or culture variants such as "Support_Ticket.create" are
    /// rejected.
    /// </summary>
    public static bool IsAllowed(string type) =>
        string.Equals(type, Create, StringComparison.Ordinal)
        || string.Equals(type, CreateResult, StringComparison.Ordinal)
        || string.Equals(type, Context, StringComparison.Ordinal)
        || string.Equals(type, ContextResult, StringComparison.Ordinal);
}

/// <summary>Length bounds for support ticket IPC fields.</summary>
public static class SupportTicketIpcBounds
{
    /// <summary>
    /// Bounds are in string length; a body of 4 chars is below the minimum, 10000 is the largest
    /// allowed.
    /// </summary>
    public const int BodyMinLength = 5;
    public const int BodyMaxLength = 10000;
    public const int ContactMaxLength = 64;
    public const int ClientRequestIdMaxLength = 128;
}

/// <summary>Status values for <c>support_ticket.create.result</c>.</summary>
public static class SupportTicketIpcStatuses
{
    public const string Created = "created";
    public const string NeedContact = "need_contact";
    public const string AmbiguousMatch = "ambiguous_match";
    public const string DeviceNotBound = "device_not_bound";
    public const string FeatureNotAvailable = "feature_not_available";
    public const string RateLimited = "rate_limited";
    public const string ValidationError = "validation_error";
    public const string IdempotencyConflict = "idempotency_conflict";
    public const string Unauthorized = "unauthorized";
    public const string Unavailable = "unavailable";
    public const string Error = "error";
}

/// <summary>
/// Envelope for the support ticket IPC; SchemaVersion defaults to the current contract version so
/// new envelopes need not set it.
/// </summary>
public sealed class SupportTicketIpcEnvelope
{
    public string Type { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = ContractVersions.SupportTicketIpcSchemaVersion;
    public SupportTicketIpcPayload? Payload { get; set; }
}

/// <summary>
/// One payload type serves both requests and results; request-only and result-only fields are left
/// null on the other direction.
/// </summary>
public sealed class SupportTicketIpcPayload
{
    /// <summary>
    /// Defaults to empty rather than null, so a missing id serializes as an empty string; at most
    /// ClientRequestIdMaxLength chars.
    /// </summary>
    public string ClientRequestId { get; set; } = string.Empty;

    /// <summary>Request-Typ.</summary>
    public string? RequestKind { get; set; }

    /// <summary>Problem-/Anfragetext.</summary>
    public string? Body { get; set; }

    /// <summary>Kontakt des Anfragenden (E-Mail/Telefon/Org-Code).</summary>
    public string? Contact { get; set; }

    public List<SupportTicketIpcAttachment>? Attachments { get; set; }

    /// <summary>Result only: created|need_contact|ambiguous_match|device_not_bound|feature_not_available|rate_limited|validation_error|idempotency_conflict|unauthorized|unavailable|error</summary>
    public string? Status { get; set; }

    /// <summary>Result only: public ticket number.</summary>
    public string? TicketNumber { get; set; }

    /// <summary>Result only: resolved ticket subject.</summary>
    public string? Subject { get; set; }

    /// <summary>Result only: ticket status URL.</summary>
    public string? Url { get; set; }

    /// <summary>Result only: machine-readable code next to status.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>Result only: optional reason code.</summary>
    public string? Reason { get; set; }

    /// <summary>Result only: user-safe short message.</summary>
    public string? Message { get; set; }

    /// <summary>Prefill, result-only: Anzeigename des Anfragenden.</summary>
    public string? RequesterDisplayName { get; set; }

    /// <summary>Prefill, result-only: ob der Service den Anfragenden zuordnen konnte.</summary>
    public bool? RequesterResolved { get; set; }

    /// <summary>Prefill: Organisationsname.</summary>
    public string? OrganizationName { get; set; }

    /// <summary>Result nach <c>support_ticket.context</c>: Geraete-UID. Null wenn nicht aufloesbar.</summary>
    public string? Uid { get; set; }

    /// <summary>Kurze Anzeige-UID.</summary>
    public string? UidDisplay { get; set; }

    public string? Hostname { get; set; }

    public string? OsName { get; set; }

    public bool? Online { get; set; }

    public bool? DeviceBound { get; set; }

    public bool? CiLinked { get; set; }
}
