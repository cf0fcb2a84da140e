using System.Runtime.InteropServices;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Inventory;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Builds the <c>obvaza.rmm.device-inventory</c> payload from the Windows collectors: the
/// <c>system</c> section with its activation posture, <c>hardware</c>, <c>hardware_users</c>,
/// <c>security</c>, and a <c>warnings</c> array naming the sections that could not be read. Each
/// section gets its own hash in <c>section_hashes</c>; <c>content_hash</c> covers the whole payload
/// without the per-snapshot root keys.
/// </summary>
public sealed class DeviceInventoryCollector
{
    private readonly string _agentVersion;

    public DeviceInventoryCollector(string agentVersion)
    {
        _agentVersion = string.IsNullOrWhiteSpace(agentVersion) ? "0.0.0" : agentVersion;
    }

    /// <summary>
    /// The WMI collectors swallow cancellation, so the token is checked here between sections.
    /// </summary>
    public DeviceInventoryCollectResult Collect(Guid deviceId, string reason, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var warnings = new List<string>();

        var activation = WindowsActivationCollector.Collect(cancellationToken);
        if (activation.TryGetValue("status", out var status) && Equals(status, "unknown"))
        {
            warnings.Add("system.activation:" + (activation.GetValueOrDefault("status_reason") ?? "unknown"));
        }

        var system = new Dictionary<string, object?>
        {
            ["hostname"] = Environment.MachineName,
            ["os_description"] = RuntimeInformation.OSDescription,
            ["os_version"] = Environment.OSVersion.Version.ToString(),
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["processor_count"] = Environment.ProcessorCount,
            ["activation"] = activation,
        };

        cancellationToken.ThrowIfCancellationRequested();
        var hardware = new Dictionary<string, object?>
        {
            ["bios"] = WindowsHardwareExtrasCollector.CollectBios(cancellationToken),
            ["baseboard"] = WindowsHardwareExtrasCollector.CollectBaseboard(cancellationToken),
            ["gpus"] = WindowsHardwareExtrasCollector.CollectGpus(cancellationToken),
            ["displays"] = WindowsHardwareExtrasCollector.CollectDisplays(cancellationToken),
            ["physical_disks"] = WindowsHardwareExtrasCollector.CollectPhysicalDisks(cancellationToken),
        };
        cancellationToken.ThrowIfCancellationRequested();
        if (hardware["bios"] is null && hardware["baseboard"] is null)
        {
            warnings.Add("hardware:unavailable");
        }

        var users = new Dictionary<string, object?>
        {
            ["users"] = WtsSessionEnumerator.EnumerateActiveSessions(cancellationToken),
        };

        cancellationToken.ThrowIfCancellationRequested();
        var security = WindowsSecurityCollector.Collect(cancellationToken);
        if (JsonSerializer.Serialize(security, AgentJson.Options) ==
            JsonSerializer.Serialize(WindowsSecurityCollector.CreateUnknown(), AgentJson.Options))
        {
            warnings.Add("security:unknown");
        }

        var sections = new Dictionary<string, object?>
        {
            ["system"] = system,
            ["hardware"] = hardware,
            ["hardware_users"] = users,
            ["security"] = security,
        };

        var sectionHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, section) in sections)
        {
            sectionHashes[name] = InventoryHashCanonicalizer.ComputeSectionHash(
                JsonSerializer.SerializeToElement(section, AgentJson.Options));
        }

        var snapshotId = Guid.NewGuid();
        var payload = new Dictionary<string, object?>
        {
            ["schema"] = InventoryV1Schemas.DeviceInventory,
            ["schema_version"] = ContractVersions.DeviceInventoryV1SchemaVersion,
            ["device_id"] = deviceId,
            ["agent_version"] = _agentVersion,
            ["snapshot_id"] = snapshotId,
            ["collected_at"] = DateTimeOffset.UtcNow,
            ["reason"] = reason,
        };
        foreach (var (name, section) in sections)
        {
            payload[name] = section;
        }

        payload["warnings"] = warnings;
        payload["section_hashes"] = sectionHashes;

        // The hash skips snapshot_id, collected_at, reason and the hashes themselves, so two runs
        // over an unchanged device share it.
        var contentHash = InventoryHashCanonicalizer.ComputeContentHash(
            JsonSerializer.SerializeToElement(payload, AgentJson.Options));
        payload["content_hash"] = contentHash;

        return new DeviceInventoryCollectResult
        {
            Payload = JsonSerializer.SerializeToElement(payload, AgentJson.Options),
            ContentHash = contentHash,
            SnapshotId = snapshotId,
        };
    }
}
