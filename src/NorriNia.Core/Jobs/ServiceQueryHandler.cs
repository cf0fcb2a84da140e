namespace NorriNia.Core.Jobs;

/// <summary>
/// Reads a service's state without changing it.
/// </summary>
public sealed class ServiceQueryHandler : IJobActionHandler
{
    public string ActionType => "service.query";

    public int ActionVersion => 1;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken) =>
        ServiceControlHandlerCore.ExecuteAsync(
            ServiceControlHandlerCore.ServiceAction.Query,
            context.Dispatch.Parameters,
            cancellationToken);
}
