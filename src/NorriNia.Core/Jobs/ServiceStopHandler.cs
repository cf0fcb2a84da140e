namespace NorriNia.Core.Jobs;

/// <summary>
/// Stops a service and waits until it has stopped.
/// </summary>
public sealed class ServiceStopHandler : IJobActionHandler
{
    public string ActionType => "service.stop";

    public int ActionVersion => 1;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Stop,
            context.Dispatch.Parameters,
            cancellationToken);
}
