/*
 * Shared settings for the support-ticket named pipe: its name, the largest JSON body a frame may
 * carry, and the connect and per-request time limits.
 */
namespace NorriNia.Core.Ipc;

/// <summary>Local named pipe for support-ticket submission.</summary>
public static class SupportTicketPipe
{
    public const string PipeName = "NorriNia.SupportTicket";
    public const int MaxFrameBytes = 49152;
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(45);
}
