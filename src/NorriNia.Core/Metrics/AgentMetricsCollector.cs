/*
 * Takes system samples through an ISystemMetricsSampler, stores each successful one in an
 * AgentMetricsBuffer, and turns buffered samples into a MetricsBatchPayload on request.
 * CollectSample is the producer side: it also counts consecutive sampling failures and moves
 * AgentHealth between healthy, degraded and unhealthy. TryDrainBatch is the consumer side. It
 * pulls samples from the buffer and computes the batch time window. It then adds service status,
 * allowlisted events, a pending-reboot flag and the current AgentHealth, and each probe falls back
 * to an empty or false value if it throws.
 */
using NorriNia.Contracts;
using NorriNia.Contracts.Wss;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorriNia.Core.Metrics;

/// <summary>
/// Samples system metrics on the agent and buffers them for WSS batch upload.
/// </summary>
public sealed class AgentMetricsCollector : IAgentMetricsCollector
{
    /// <summary>
    /// Consecutive failure counts at which AgentHealth becomes degraded (2) and unhealthy (5); a
    /// single success resets both.
    /// </summary>
    public const int DegradedFailureThreshold = 2;
    public const int UnhealthyFailureThreshold = 5;

    private readonly ISystemMetricsSampler _sampler;
    private readonly AgentMetricsBuffer _buffer;
    private readonly ILogger<AgentMetricsCollector> _logger;
    /// <summary>
    /// Failed samples since the last success; only NoteSampleFailure raises it and only
    /// NoteSampleSuccess clears it.
    /// </summary>
    private int _consecutiveSampleFailures;

    public AgentMetricsBuffer Buffer => _buffer;

    /// <summary>Current agent health label (healthy | degraded | unhealthy).</summary>
    public string AgentHealth { get; private set; } = MonitoringHealthStates.Healthy;

    /// <summary>
    /// Every dependency is optional; missing ones default to a real SystemMetricsSampler, a buffer
    /// constructed with 120, and a no-op logger.
    /// </summary>
    public AgentMetricsCollector(
        ISystemMetricsSampler? sampler = null,
        AgentMetricsBuffer? buffer = null,
        ILogger<AgentMetricsCollector>? logger = null)
    {
        _sampler = sampler ?? new SystemMetricsSampler();
        _buffer = buffer ?? new AgentMetricsBuffer(120);
        _logger = logger ?? NullLogger<AgentMetricsCollector>.Instance;
    }

    /// <inheritdoc />
    public MetricSamplePayload CollectSample()
    {
        try
        {
            var sample = _sampler.Sample();
            // Only a successful sample is enqueued, so a failed sample leaves nothing in the
            // buffer.
            _buffer.Enqueue(sample);
            NoteSampleSuccess();
            _logger.LogTrace(
                "Collected metric sample: CPU={Cpu}%, RAM={Ram}%, Disks={Disks}",
                sample.CpuPercent,
                sample.Memory.UsedPercent,
                sample.Disks.Count);
            return sample;
        }
        catch (Exception ex)
        {
            NoteSampleFailure();
            _logger.LogWarning(ex, "Failed to collect system metrics sample.");
            // The fallback payload carries only a timestamp; it is returned to the caller but
            // never buffered.
            return new MetricSamplePayload { Timestamp = DateTimeOffset.UtcNow };
        }
    }

    /// <inheritdoc />
    public bool TryDrainBatch(Guid deviceId, out MetricsBatchPayload? batch, int maxCount = MonitoringAllowlists.HeartbeatMaxSamples, bool discardExcess = false, string? agentVersion = null)
    {
        batch = null;
        // Returning before draining means an empty buffer skips the service, event and reboot
        // probes entirely.
        if (_buffer.Count == 0)
            return false;

        // With discardExcess set, DrainNewest is called with maxCount; otherwise Drain(maxCount)
        // is used. maxCount defaults to HeartbeatMaxSamples, which is 1.
        var samples = discardExcess ? _buffer.DrainNewest(maxCount, true) : _buffer.Drain(maxCount);
        if (samples.Count == 0)
            return false;

        // From and To are the earliest and latest sample timestamps whatever the buffer order; for
        // samples at 10:00:05, 10:00:00 and 10:00:10, from is 10:00:00 and to is 10:00:10.
        DateTimeOffset? from = null;
        DateTimeOffset? to = null;
        foreach (var s in samples)
        {
            if (from == null || s.Timestamp < from.Value)
                from = s.Timestamp;
            if (to == null || s.Timestamp > to.Value)
                to = s.Timestamp;
        }

        IReadOnlyList<MonitoringServiceStatusPayload> services;
        try
        {
            services = MonitoringServicesCollector.Collect();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Monitoring services allowlist collect failed.");
            services = Array.Empty<MonitoringServiceStatusPayload>();
        }

        IReadOnlyList<MonitoringEventPayload> events;
        try
        {
            // Passing from limits events to those created at or after the oldest sample in this
            // batch.
            events = MonitoringEventsCollector.Collect(from);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Monitoring events allowlist collect failed.");
            events = Array.Empty<MonitoringEventPayload>();
        }

        var pendingReboot = false;
        try
        {
            // A throwing probe is treated as no pending reboot.
            pendingReboot = PendingRebootProbe.IsPendingReboot();
        }
        catch
        {
            pendingReboot = false;
        }

        // Security health is derived from the WinDefend row of the services just collected, so it
        // comes out unknown when service collection failed or returned nothing.
        batch = new MetricsBatchPayload
        {
            Schema = MonitoringBatchSchemas.MonitoringBatch,
            SchemaVersion = ContractVersions.MonitoringBatchV1SchemaVersion,
            DeviceId = deviceId,
            From = from,
            To = to,
            AgentVersion = agentVersion,
            Samples = samples,
            Health = new MonitoringBatchHealthPayload
            {
                PendingReboot = pendingReboot,
                Agent = AgentHealth,
                Security = MonitoringServicesCollector.InferSecurityHealth(services),
            },
            Services = services,
            Events = events,
        };
        return true;
    }

    private void NoteSampleSuccess()
    {
        _consecutiveSampleFailures = 0;
        AgentHealth = MonitoringHealthStates.Healthy;
    }

    private void NoteSampleFailure()
    {
        // Example: starting healthy, the first failure leaves AgentHealth healthy, the second sets
        // degraded, and the fifth sets unhealthy; later failures keep it unhealthy until a
        // success.
        _consecutiveSampleFailures++;
        if (_consecutiveSampleFailures >= UnhealthyFailureThreshold)
            AgentHealth = MonitoringHealthStates.Unhealthy;
        else if (_consecutiveSampleFailures >= DegradedFailureThreshold)
            AgentHealth = MonitoringHealthStates.Degraded;
    }

    /// <summary>Test hook — simulates consecutive sampler failures.</summary>
    internal void RecordSampleFailureForTests() => NoteSampleFailure();
}
