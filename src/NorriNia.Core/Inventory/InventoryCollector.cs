using System.Runtime.InteropServices;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Inventory;

/// <summary>
/// The legacy inventory payload (<c>inventory.snapshot</c>, schema version
/// <see cref="ContractVersions.InventorySchemaVersion"/>): host, operating system, processor,
/// memory and fixed drives, read through .NET without WMI.
/// </summary>
public sealed class InventoryCollector
{
    private readonly string _agentVersion;

    public InventoryCollector(string agentVersion)
    {
        _agentVersion = string.IsNullOrWhiteSpace(agentVersion) ? "0.0.0" : agentVersion;
    }

    public JsonElement Collect()
    {
        var disks = new List<Dictionary<string, object?>>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }

                disks.Add(new Dictionary<string, object?>
                {
                    ["name"] = drive.Name,
                    ["file_system"] = drive.DriveFormat,
                    ["total_bytes"] = drive.TotalSize,
                    ["free_bytes"] = drive.AvailableFreeSpace,
                });
            }
            catch
            {
                // A drive that goes away or denies access is left out.
            }
        }

        var payload = new Dictionary<string, object?>
        {
            ["schema_version"] = ContractVersions.InventorySchemaVersion,
            ["agent_version"] = _agentVersion,
            ["collected_at"] = DateTimeOffset.UtcNow,
            ["hostname"] = Environment.MachineName,
            ["os"] = new Dictionary<string, object?>
            {
                ["version"] = Environment.OSVersion.Version.ToString(),
                ["description"] = RuntimeInformation.OSDescription,
                ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                ["is_64bit"] = Environment.Is64BitOperatingSystem,
            },
            ["cpu"] = new Dictionary<string, object?>
            {
                ["logical_processors"] = Environment.ProcessorCount,
                ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            },
            ["memory"] = new Dictionary<string, object?>
            {
                ["total_bytes"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            },
            ["disks"] = disks,
        };

        return JsonSerializer.SerializeToElement(payload, AgentJson.Options);
    }
}
