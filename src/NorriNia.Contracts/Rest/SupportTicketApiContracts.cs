/*
 * Defines the REST contract for creating a support ticket with attachments and for reading ticket
 * context. Constants name the allowed attachment and request kinds, cap attachment counts and
 * sizes, and name the multipart parts. The DTOs carry the ticket metadata, a device snapshot and
 * the create outcome. Every kind check is ordinal, so case must match exactly.
 */
using System.Globalization;

namespace NorriNia.Contracts.Rest;

public static class SupportTicketAttachmentKinds
{
    public const string Screenshot = "screenshot";
    public const string File = "file";

    /// <summary>
    /// Ordinal and case-sensitive: "Screenshot" is rejected, and a null kind returns false rather
    /// than throwing.
    /// </summary>
    public static bool IsValid(string kind) =>
        string.Equals(kind, Screenshot, StringComparison.Ordinal)
        || string.Equals(kind, File, StringComparison.Ordinal);
}

public static class SupportTicketAttachmentBounds
{
    public const int MaxScreenshotCount = 1;
    public const int MaxFileCount = 3;
    /// <summary>
    /// Each item is capped at 10485760 bytes. One screenshot plus three files at these caps would
    /// sum to 41943040 bytes, above MaxTotalBytes (26214400), so the total is the tighter bound
    /// when every slot is used.
    /// </summary>
    public const long MaxScreenshotBytes = 10485760L;
    public const long MaxFileBytes = 10485760L;
    public const long MaxTotalBytes = 26214400L;
    public const int MaxFilenameLength = 255;
    /// <summary>
    /// Verbatim string, so the backslash is a literal Windows path separator.
    /// </summary>
    public const string StagingRelativeRoot = @"NorriNia\SupportTickets";
    public static readonly TimeSpan StagingTtl = TimeSpan.FromHours(24);
}

public static class SupportTicketMultipartParts
{
    public const string Metadata = "metadata";
    public const string Screenshot = "screenshot";
    public const string FilePrefix = "file_";

    /// <summary>
    /// Invariant culture keeps the digits and any minus sign independent of the current culture:
    /// FilePartName(0) gives "file_0".
    /// </summary>
    public static string FilePartName(int index) => FilePrefix + index.ToString(CultureInfo.InvariantCulture);
}

public sealed class SupportTicketCreateRequest
{
    /// <summary>
    /// A new request starts at schema version 2 and the incident kind when the caller sets neither.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string RequestKind { get; set; } = SupportTicketRequestKinds.Incident;
    public string Body { get; set; } = string.Empty;
    public string? Contact { get; set; }
    public string? ClientRequestId { get; set; }
    public SupportTicketDeviceSnapshot? DeviceSnapshot { get; set; }
    public List<SupportTicketAttachmentDescriptor>? Attachments { get; set; }
}

public sealed class SupportTicketAttachmentDescriptor
{
    public string Kind { get; set; } = string.Empty;
    public string Filename { get; set; } = string.Empty;
    public long? SizeBytes { get; set; }
    public string? ContentSha256 { get; set; }
}

public static class SupportTicketRequestKinds
{
    public const string Incident = "incident";
    public const string ServiceRequest = "service_request";

    public static bool IsValid(string kind) =>
        string.Equals(kind, Incident, StringComparison.Ordinal)
        || string.Equals(kind, ServiceRequest, StringComparison.Ordinal);

    /// <summary>
    /// Falls back to Incident for any unrecognised value: "service_request" is kept, while
    /// "Service_Request" or null becomes "incident".
    /// </summary>
    public static string NormalizeOrDefault(string kind) =>
        IsValid(kind) ? kind : Incident;
}

public sealed class SupportTicketDeviceSnapshot
{
    public string? Hostname { get; set; }
    public string? CurrentUser { get; set; }
    public string? OsName { get; set; }
    public string? OsBuild { get; set; }
    public string? AgentVersion { get; set; }
}

public sealed class SupportTicketCreateResponse
{
    public string Status { get; set; } = string.Empty;
    public string? TicketId { get; set; }
    public string? TicketNumber { get; set; }
    public string? RequestKind { get; set; }
    public string? Subject { get; set; }
    public string? Url { get; set; }
    public string? RequesterId { get; set; }
    public Guid? CorrelationId { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public sealed class SupportTicketContextResponse
{
    public bool Online { get; set; }
    public bool DeviceBound { get; set; }
    public string? Uid { get; set; }
    public string? UidDisplay { get; set; }
    public string? Hostname { get; set; }
    public string? OsName { get; set; }
    public string? OrganizationName { get; set; }
    public bool RequesterResolved { get; set; }
    public string? RequesterDisplayName { get; set; }
    public bool CiLinked { get; set; }
}

public sealed class ExchangeLaunchRefRequest
{
    public string LaunchRef { get; set; } = string.Empty;
}
