using System.ServiceProcess;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Shared path of the service jobs: reads <c>{"name": "&lt;service&gt;"}</c>, runs the action
/// through the service manager, waits for the target state, and returns the monitoring service
/// row <c>{name, status, start_type}</c>.
/// </summary>
internal static class ServiceControlHandlerCore
{
    private static readonly string[] AllowedKeys = ["name"];

    /// <summary>
    /// State waits stay well inside the worker's 55 seconds, leaving time to report.
    /// </summary>
    internal static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(40);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    public enum ServiceAction
    {
        Query,
        Start,
        Stop,
        Restart,
    }

    public static async Task<JobActionResult> ExecuteAsync(
        ServiceAction action,
        JsonElement dispatchParameters,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!JobParameters.TryGetObject(dispatchParameters, out var parameters))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object.");
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, AllowedKeys, out var unknownKey))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'.");
        }

        if (!JobParameters.TryGetRequiredString(parameters, "name", out var name))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters.name must be a non-empty string.");
        }

        using var sc = new ServiceController(name!);
        ServiceControllerStatus status;
        try
        {
            status = sc.Status;
        }
        catch (InvalidOperationException)
        {
            return JobActionResult.Fail("not_found", $"Service '{name}' was not found.");
        }

        var deadline = DateTimeOffset.UtcNow + WaitTimeout;
        if (action is ServiceAction.Stop or ServiceAction.Restart && status != ServiceControllerStatus.Stopped)
        {
            if (status != ServiceControllerStatus.StopPending)
            {
                sc.Stop();
            }

            if (!await WaitForStatusAsync(sc, ServiceControllerStatus.Stopped, deadline, cancellationToken).ConfigureAwait(false))
            {
                return JobActionResult.Fail("timeout", $"Service '{name}' did not stop in time.", BuildRow(sc));
            }
        }

        if (action is ServiceAction.Start or ServiceAction.Restart && sc.Status != ServiceControllerStatus.Running)
        {
            if (sc.Status != ServiceControllerStatus.StartPending)
            {
                sc.Start();
            }

            if (!await WaitForStatusAsync(sc, ServiceControllerStatus.Running, deadline, cancellationToken).ConfigureAwait(false))
            {
                return JobActionResult.Fail("timeout", $"Service '{name}' did not start in time.", BuildRow(sc));
            }
        }

        return JobActionResult.Ok(BuildRow(sc));
    }

    private static async Task<bool> WaitForStatusAsync(
        ServiceController sc,
        ServiceControllerStatus target,
        DateTimeOffset deadline,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            sc.Refresh();
            if (sc.Status == target)
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static JsonElement BuildRow(ServiceController sc)
    {
        sc.Refresh();
        string? startType = null;
        try
        {
            startType = ServiceStatusMapper.MapStartType(sc.StartType);
        }
        catch
        {
            // Keep a status-only row when the start type cannot be read, as the monitoring rows do.
        }

        return JsonSerializer.SerializeToElement(
            new MonitoringServiceStatusPayload
            {
                Name = sc.ServiceName,
                Status = ServiceStatusMapper.MapStatus(sc.Status),
                StartType = startType,
            },
            AgentJson.Options);
    }
}
