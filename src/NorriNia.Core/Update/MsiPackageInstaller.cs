using System.ComponentModel;
using System.Diagnostics;

namespace NorriNia.Core.Update;

/// <summary>
/// Installs an MSI quietly through <c>msiexec /i</c>, bounded by the given timeout. Exit codes 0,
/// 1641 and 3010 (restart initiated or required) count as success; a run past the timeout is ended
/// and reported as a failure.
/// </summary>
public sealed class MsiPackageInstaller : IAgentPackageInstaller
{
    private const int ErrorSuccessRebootInitiated = 1641;
    private const int ErrorSuccessRebootRequired = 3010;

    public async Task<AgentPackageInstallResult> InstallMsiAsync(string msiPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in new[] { "/i", msiPath, "/qn", "/norestart" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new Win32Exception("msiexec did not start.");
        }
        catch (Win32Exception ex)
        {
            return new AgentPackageInstallResult { Success = false, ErrorMessage = $"msiexec could not be started: {ex.Message}" };
        }

        using (process)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // msiexec may have exited meanwhile.
                }

                cancellationToken.ThrowIfCancellationRequested();
                return new AgentPackageInstallResult { Success = false, ErrorMessage = $"msiexec did not finish within {timeout.TotalSeconds:0} seconds." };
            }

            return process.ExitCode is 0 or ErrorSuccessRebootInitiated or ErrorSuccessRebootRequired
                ? new AgentPackageInstallResult { Success = true }
                : new AgentPackageInstallResult { Success = false, ErrorMessage = $"msiexec exited with code {process.ExitCode}." };
        }
    }
}
