/*
 * Handles the reboot job by passing reboot true to DevicePowerHandlerCore.Execute, which it shares
 * with the shutdown handler. Parameter parsing, the privilege check and the deferred power action
 * all happen there.
 */
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// With no power operations given, the native implementation is used.
/// </summary>
public sealed class DeviceRebootHandler(ISystemPowerOperations? power = null) : IJobActionHandler
{
    private readonly ISystemPowerOperations _power = power ?? new NativeSystemPowerOperations();

    public string ActionType => JobActions.DeviceReboot;

    public int ActionVersion => JobActions.DeviceRebootVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Runs synchronously; Task.FromResult only wraps the finished result.
        return Task.FromResult(
            DevicePowerHandlerCore.Execute(
                reboot: true,
                context.Dispatch.Parameters,
                _power,
                cancellationToken));
    }
}
