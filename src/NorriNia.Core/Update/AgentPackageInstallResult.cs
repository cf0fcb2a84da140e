namespace NorriNia.Core.Update;

public sealed class AgentPackageInstallResult
{
    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }
}
