using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Reads a service's state without changing it.
/// </summary>
public sealed class ServiceQueryHandler : IJobActionHandler
{
    public string ActionType => JobActions.ServiceQuery;

    public int ActionVersion => JobActions.ServiceQueryVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Query,
            context.Dispatch.Parameters,
            cancellationToken);
}
