/*
 * Contract that installs an MSI from a path within a timeout.
 */
namespace NorriNia.Core.Update;

public interface IAgentPackageInstaller
{
    Task<AgentPackageInstallResult> InstallMsiAsync(string msiPath, TimeSpan timeout, CancellationToken cancellationToken);
}
