/*
 * Describes the REST response that exchanges a launch reference for a viewer token, carrying the
 * token with its type and expiry, the granted scopes, the acting identity, and tenant, device and
 * optional session context.
 */
namespace NorriNia.Contracts.Rest;

public sealed class ExchangeLaunchRefResponse
{
    public string ViewerToken { get; set; } = string.Empty;
    public string TokenType { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public string Uid { get; set; } = string.Empty;
    public List<string> Scopes { get; set; } = new();
    /// <summary>
    /// Actor starts as an empty object, so it is not null after construction even when the incoming
    /// JSON omits it.
    /// </summary>
    public ViewerActorDto Actor { get; set; } = new();
    public Guid TenantId { get; set; }
    public Guid DeviceId { get; set; }
    public string? OperatorDisplayName { get; set; }
    public string? TicketId { get; set; }
    public Guid? ObvazaSessionId { get; set; }
}

public sealed class ViewerActorDto
{
    public string Type { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
}
