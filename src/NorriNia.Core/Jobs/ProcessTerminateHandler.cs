using System.Diagnostics;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Ends one process, <c>{"pid": n}</c>, and waits for it to exit; returns
/// <c>{"pid", "terminated": true}</c>, or fails with <c>not_found</c> when no such process runs.
/// </summary>
public sealed class ProcessTerminateHandler : IJobActionHandler
{
    private static readonly string[] AllowedKeys = ["pid"];

    /// <summary>The exit wait stays well inside the worker's 55 seconds.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(30);

    public string ActionType => JobActions.ProcessTerminate;

    public int ActionVersion => JobActions.ProcessTerminateVersion;

    public async Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!JobParameters.TryGetObject(context.Dispatch.Parameters, out var parameters))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object.");
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, AllowedKeys, out var unknownKey))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'.");
        }

        if (!JobParameters.TryGetRequiredPositiveInt32(parameters, "pid", out var pid))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters.pid must be a positive integer.");
        }

        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return JobActionResult.Fail("not_found", $"No process with pid {pid}.");
        }

        using (process)
        {
            process.Kill();
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            waitCts.CancelAfter(ExitWait);
            await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
        }

        var result = new Dictionary<string, object?>
        {
            ["pid"] = pid,
            ["terminated"] = true,
        };
        return JobActionResult.Ok(JsonSerializer.SerializeToElement(result, AgentJson.Options));
    }
}
