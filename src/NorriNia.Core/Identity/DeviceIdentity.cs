/*
 * Plain settable data record for one enrolled device: its ids, tenant, agent token, WsUrl,
 * enrollment time and device key name, with no behaviour of its own.
 */
namespace NorriNia.Core.Identity;

public sealed class DeviceIdentity
{
    public Guid DeviceId { get; set; }
    public string Uid { get; set; } = string.Empty;
    public Guid TenantId { get; set; }
    public string AgentToken { get; set; } = string.Empty;
    public string WsUrl { get; set; } = string.Empty;
    public DateTimeOffset EnrolledAt { get; set; }
    /// <summary>
    /// Unlike the other strings, this starts as null despite its non-nullable type, so readers
    /// cannot rely on it until it is set.
    /// </summary>
    public string DeviceKeyName { get; set; } = null!;
}
