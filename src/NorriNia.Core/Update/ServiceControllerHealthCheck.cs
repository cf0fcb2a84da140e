using System.Runtime.Versioning;
using System.ServiceProcess;

namespace NorriNia.Core.Update;

/// <summary>
/// Polls the service manager until the agent service reports Running or the grace time ends.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceControllerHealthCheck : IAgentServiceHealthCheck
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    public async Task<bool> WaitForServiceRunningAsync(string serviceName, TimeSpan grace, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + grace;
        using var service = new ServiceController(serviceName);
        while (true)
        {
            try
            {
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                // The service is not installed (yet, while the MSI finishes) or cannot be queried.
            }

            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                return false;
            }

            await Task.Delay(left < PollInterval ? left : PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
