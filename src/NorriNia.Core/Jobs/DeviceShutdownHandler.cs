/*
 * Handles the shutdown job by passing reboot false to DevicePowerHandlerCore.Execute, which it
 * shares with the reboot handler. Parameter parsing, the privilege check and the deferred power
 * action all happen there.
 */
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// With no power operations given, the native implementation is used.
/// </summary>
public sealed class DeviceShutdownHandler(ISystemPowerOperations? power = null) : IJobActionHandler
{
    private readonly ISystemPowerOperations _power = power ?? new NativeSystemPowerOperations();

    public string ActionType => JobActions.DeviceShutdown;

    public int ActionVersion => JobActions.DeviceShutdownVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Runs synchronously; Task.FromResult only wraps the finished result.
        return Task.FromResult(
            DevicePowerHandlerCore.Execute(
                reboot: false,
                context.Dispatch.Parameters,
                _power,
                cancellationToken));
    }
}
