/*
 * Contract for one job action: an action type string and an integer version, plus asynchronous
 * execution with a context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorriNia.Core.Jobs;

public interface IJobActionHandler
{
    string ActionType { get; }

    int ActionVersion { get; }

    Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken);
}
