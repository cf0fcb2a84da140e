namespace NorriNia.Core.SupportTickets;

/// <summary>
/// Where <see cref="SupportTicketClient"/> sends its requests.
/// </summary>
public sealed class SupportTicketClientOptions
{
    /// <summary>Base address of the gateway, ending in a slash, e.g. https://gateway.example/.</summary>
    public required Uri GatewayBaseUrl { get; set; }

    /// <summary>Multipart create, relative to <see cref="GatewayBaseUrl"/>.</summary>
    public string CreatePath { get; set; } = "api/agent/v1/support-tickets";

    /// <summary>Prefill context for the device behind the token, relative to <see cref="GatewayBaseUrl"/>.</summary>
    public string ContextPath { get; set; } = "api/agent/v1/support-tickets/context";
}
