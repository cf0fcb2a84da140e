/*
 * Contract returning one metric sample per call, synchronously.
 */
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Metrics;

/// <summary>Метод зразка метрик.</summary>
public interface ISystemMetricsSampler
{
    MetricSamplePayload Sample();
}
