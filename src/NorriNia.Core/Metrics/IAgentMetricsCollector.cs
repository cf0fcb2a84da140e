/*
 * Contract that pairs single-sample collection with a metrics buffer drained into batches for a
 * device.
 */
using System;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Metrics;

/// <summary>Метод збору та буфер метрик.</summary>
public interface IAgentMetricsCollector
{
    AgentMetricsBuffer Buffer { get; }

    string AgentHealth { get; }

    MetricSamplePayload CollectSample();

    /// <summary>
    /// maxCount defaults to MonitoringAllowlists.HeartbeatMaxSamples, discardExcess to false and
    /// agentVersion to null.
    /// </summary>
    bool TryDrainBatch(Guid deviceId, out MetricsBatchPayload batch, int maxCount = MonitoringAllowlists.HeartbeatMaxSamples, bool discardExcess = false, string? agentVersion = null);
}
