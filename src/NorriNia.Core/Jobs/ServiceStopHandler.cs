using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Stops a service and waits until it has stopped.
/// </summary>
public sealed class ServiceStopHandler : IJobActionHandler
{
    public string ActionType => JobActions.ServiceStop;

    public int ActionVersion => JobActions.ServiceStopVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Stop,
            context.Dispatch.Parameters,
            cancellationToken);
}
