/*
 * Carries periodic system metrics from the monitor. Each sample holds CPU, memory, disks and
 * uptime at a timestamp, and a batch groups samples with an optional time range and agent version.
 * Samples defaults to an empty array. Health, Services and Events are nullable, so a batch can
 * leave them out rather than send empty lists.
 */
namespace NorriNia.Contracts.Wss;

/// <summary>
/// Monitor → backend metrics batch: samples plus optional health, services and events.
/// </summary>
public sealed class MetricsBatchPayload
{
    public string? Schema { get; set; }
    public string? SchemaVersion { get; set; }
    public Guid DeviceId { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    public string? AgentVersion { get; set; }
    public IReadOnlyList<MetricSamplePayload> Samples { get; set; } = Array.Empty<MetricSamplePayload>();
    public MonitoringBatchHealthPayload? Health { get; set; }
    public IReadOnlyList<MonitoringServiceStatusPayload>? Services { get; set; }
    public IReadOnlyList<MonitoringEventPayload>? Events { get; set; }
}

/// <summary>Agent health summary carried on monitoring batches.</summary>
public sealed class MonitoringBatchHealthPayload
{
    /// <summary>
    /// A new health block starts with a Healthy agent, no pending reboot and Unknown security,
    /// using MonitoringHealthStates constants.
    /// </summary>
    public string Agent { get; set; } = MonitoringHealthStates.Healthy;
    public bool PendingReboot { get; set; }
    public string Security { get; set; } = MonitoringHealthStates.Unknown;
}

public sealed class MetricSamplePayload
{
    public DateTimeOffset Timestamp { get; set; }
    public double CpuPercent { get; set; }
    public MetricMemoryPayload Memory { get; set; } = new();
    public IReadOnlyList<MetricDiskPayload> Disks { get; set; } = Array.Empty<MetricDiskPayload>();
    public long UptimeSeconds { get; set; }
}

public sealed class MetricMemoryPayload
{
    /// <summary>
    /// The byte counts travel alongside UsedPercent. The type does not tie them together, so the
    /// sender must fill in each one.
    /// </summary>
    public long TotalBytes { get; set; }
    public long AvailableBytes { get; set; }
    public long UsedBytes { get; set; }
    public double UsedPercent { get; set; }
}

public sealed class MetricDiskPayload
{
    /// <summary>
    /// Empty-string defaults keep Name non-null when a disk entry is built without one.
    /// </summary>
    public string Name { get; set; } = "";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public double FreePercent { get; set; }
    public bool IsSystem { get; set; }
}

public sealed class MonitoringServiceStatusPayload
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string? StartType { get; set; }
}

public sealed class MonitoringEventPayload
{
    public string Provider { get; set; } = "";
    public int EventId { get; set; }
    public string Level { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string MessageTruncated { get; set; } = "";
}
