using System.Diagnostics;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Lists running processes as <c>{"processes":[{"pid","name"}...], "count"}</c>, sorted by pid.
/// Takes no parameters.
/// </summary>
public sealed class ProcessListHandler : IJobActionHandler
{
    public string ActionType => JobActions.ProcessList;

    public int ActionVersion => JobActions.ProcessListVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!JobParameters.TryGetObject(context.Dispatch.Parameters, out var parameters))
        {
            return Task.FromResult(JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object."));
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, [], out var unknownKey))
        {
            return Task.FromResult(JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'."));
        }

        var processes = new List<Dictionary<string, object?>>();
        foreach (var process in Process.GetProcesses().OrderBy(static p => p.Id))
        {
            using (process)
            {
                string name;
                try
                {
                    name = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // The process exited after the snapshot was taken.
                    continue;
                }

                processes.Add(new Dictionary<string, object?>
                {
                    ["pid"] = process.Id,
                    ["name"] = name,
                });
            }
        }

        var result = new Dictionary<string, object?>
        {
            ["processes"] = processes,
            ["count"] = processes.Count,
        };
        return Task.FromResult(JobActionResult.Ok(JsonSerializer.SerializeToElement(result, AgentJson.Options)));
    }
}
