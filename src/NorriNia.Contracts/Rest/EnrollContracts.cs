/*
 * Describes the JSON bodies for device enrollment and ICE server lookup. The request carries only
 * optional device facts and key material. The response returns ids, an agent token and a WebSocket
 * URL. ICE servers come per session with a TTL and an expiry time.
 */
namespace NorriNia.Contracts.Rest;

public sealed class EnrollRequest
{
    public string? DisplayName { get; set; }
    public string? Hostname { get; set; }
    public string? Platform { get; set; }
    public string? DevicePublicKey { get; set; }
    public string? DevicePublicKeyAlg { get; set; }
    /// <summary>Optional enrollment mode.</summary>
    public string? Mode { get; set; }
}

public sealed class EnrollResponse
{
    public string Uid { get; set; } = string.Empty;
    public string AgentToken { get; set; } = string.Empty;
    public string WsUrl { get; set; } = string.Empty;
    /// <summary>
    /// Canonical mapped device id.
    /// </summary>
    public Guid DeviceId { get; set; }
    public Guid TenantId { get; set; }
}

public sealed class IceServerDto
{
    /// <summary>
    /// One entry may list several URLs; Username and Credential stay null where none is needed.
    /// </summary>
    public List<string> Urls { get; set; } = new();
    public string? Username { get; set; }
    public string? Credential { get; set; }
}

public sealed class IceServersResponse
{
    public Guid SessionId { get; set; }
    public List<IceServerDto> IceServers { get; set; } = new();
    public int TtlSeconds { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
