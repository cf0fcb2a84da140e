using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Metrics;

/// <summary>
/// Bounded, thread-safe buffer of metric samples between collection and batch upload. When full,
/// the oldest sample is dropped so the buffer always holds the latest ones.
/// </summary>
public sealed class AgentMetricsBuffer
{
    private readonly object _lock = new();
    private readonly LinkedList<MetricSamplePayload> _samples = new();

    public AgentMetricsBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Capacity = capacity;
    }

    public int Capacity { get; }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _samples.Count;
            }
        }
    }

    public void Enqueue(MetricSamplePayload sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        lock (_lock)
        {
            if (_samples.Count >= Capacity)
            {
                _samples.RemoveFirst();
            }

            _samples.AddLast(sample);
        }
    }

    /// <summary>Removes and returns up to <paramref name="maxCount"/> samples, oldest first.</summary>
    public IReadOnlyList<MetricSamplePayload> Drain(int maxCount)
    {
        var drained = new List<MetricSamplePayload>();
        lock (_lock)
        {
            while (drained.Count < maxCount && _samples.First is { } first)
            {
                drained.Add(first.Value);
                _samples.RemoveFirst();
            }
        }

        return drained;
    }

    /// <summary>
    /// Removes and returns the newest <paramref name="maxCount"/> samples, oldest first; with
    /// <paramref name="discardRest"/> the older samples left behind are dropped too.
    /// </summary>
    public IReadOnlyList<MetricSamplePayload> DrainNewest(int maxCount, bool discardRest)
    {
        var drained = new List<MetricSamplePayload>();
        lock (_lock)
        {
            while (drained.Count < maxCount && _samples.Last is { } last)
            {
                drained.Add(last.Value);
                _samples.RemoveLast();
            }

            if (discardRest)
            {
                _samples.Clear();
            }
        }

        drained.Reverse();
        return drained;
    }
}
