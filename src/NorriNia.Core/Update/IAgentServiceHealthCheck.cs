/*
 * Contract that waits up to a grace period for a named service.
 */
namespace NorriNia.Core.Update;

public interface IAgentServiceHealthCheck
{
    Task<bool> WaitForServiceRunningAsync(string serviceName, TimeSpan grace, CancellationToken cancellationToken);
}
