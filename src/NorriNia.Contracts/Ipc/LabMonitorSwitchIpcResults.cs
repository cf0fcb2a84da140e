namespace NorriNia.Contracts.Ipc;

/// <summary>Result values for the lab monitor switch.</summary>
public static class LabMonitorSwitchIpcResults
{
    /// <summary>
    /// Outcome strings for the lab monitor switch result.
    /// </summary>
    public const string Switched = "switched";
    public const string Ignored = "ignored";
}
