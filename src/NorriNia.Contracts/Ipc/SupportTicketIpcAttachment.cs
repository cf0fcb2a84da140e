/*
 * Describes a local file attached to a support ticket request: its kind, path, file name, size and
 * content hash.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>Lokaler Anhang-Deskriptor.</summary>
public sealed class SupportTicketIpcAttachment
{
    public string Kind { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Filename { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string ContentSha256 { get; set; } = string.Empty;
}
