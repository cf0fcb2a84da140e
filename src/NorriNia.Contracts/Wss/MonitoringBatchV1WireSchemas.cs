namespace NorriNia.Contracts.Wss;

/// <summary>JSON Schema id for obvaza.rmm.monitoring-batch.</summary>
public static class MonitoringBatchSchemas
{
    public const string MonitoringBatch = "obvaza.rmm.monitoring-batch";
}

/// <summary>Rolled-up health per resource category.</summary>
public static class MonitoringHealthStates
{
    /// <summary>
    /// Health roll-up values per resource category.
    /// </summary>
    public const string Healthy = "healthy";
    public const string Degraded = "degraded";
    public const string Unhealthy = "unhealthy";
    public const string Unknown = "unknown";
}
