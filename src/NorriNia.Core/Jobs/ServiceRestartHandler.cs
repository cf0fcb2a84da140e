using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Stops a service if needed, then starts it again.
/// </summary>
public sealed class ServiceRestartHandler : IJobActionHandler
{
    public string ActionType => JobActions.ServiceRestart;

    public int ActionVersion => JobActions.ServiceRestartVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Restart,
            context.Dispatch.Parameters,
            cancellationToken);
}
