using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Starts a service and waits until it runs.
/// </summary>
public sealed class ServiceStartHandler : IJobActionHandler
{
    public string ActionType => JobActions.ServiceStart;

    public int ActionVersion => JobActions.ServiceStartVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Start,
            context.Dispatch.Parameters,
            cancellationToken);
}
