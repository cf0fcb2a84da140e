namespace NorriNia.Core.Jobs;

/// <summary>
/// Starts a service and waits until it runs.
/// </summary>
public sealed class ServiceStartHandler : IJobActionHandler
{
    public string ActionType => "service.start";

    public int ActionVersion => 1;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Start,
            context.Dispatch.Parameters,
            cancellationToken);
}
