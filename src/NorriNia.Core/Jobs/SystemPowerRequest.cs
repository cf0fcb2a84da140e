namespace NorriNia.Core.Jobs;

/// <summary>
/// One reboot or shutdown request, as parsed from the job parameters.
/// </summary>
public sealed class SystemPowerRequest
{
    public bool RebootAfterShutdown { get; init; }

    public int DelaySeconds { get; init; }

    public string? Message { get; init; }

    public bool ForceAppsClosed { get; init; }
}
