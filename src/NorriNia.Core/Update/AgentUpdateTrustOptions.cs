namespace NorriNia.Core.Update;

/// <summary>
/// Trust settings of the agent update: the configured Authenticode signer allowlist, the agent
/// service whose health is checked after install, and the staging folder under ProgramData.
/// </summary>
public sealed class AgentUpdateTrustOptions
{
    /// <summary>
    /// Uppercase hex signer thumbprints; intersected with the manifest's list when both are set.
    /// </summary>
    public IReadOnlyList<string> AuthenticodeThumbprints { get; set; } = [];

    /// <summary>Windows service name of the agent, waited for after install.</summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Folder relative to %ProgramData%\OBVAZA\RemoteAssist; blank means "update-stage".
    /// </summary>
    public string? StagingRelativeDirectory { get; set; }
}
