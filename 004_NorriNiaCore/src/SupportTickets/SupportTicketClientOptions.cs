namespace NorriNia.Core.SupportTickets;

/// <summary>
/// Where <see cref="SupportTicketClient"/> sends its requests (section <see cref="SectionName"/>).
/// </summary>
public sealed class SupportTicketClientOptions
{
    public const string SectionName = "SupportTickets";

    /// <summary>Base address of the gateway, e.g. https://gateway.example/.</summary>
    public Uri GatewayBaseUrl { get; set; } = new("https://localhost/");

    /// <summary>Multipart create, relative to <see cref="GatewayBaseUrl"/>.</summary>
    public string CreatePath { get; set; } = "api/agent/v1/support-tickets";

    /// <summary>Prefill context for the device behind the token, relative to <see cref="GatewayBaseUrl"/>.</summary>
    public string ContextPath { get; set; } = "api/agent/v1/support-tickets/context";
}
