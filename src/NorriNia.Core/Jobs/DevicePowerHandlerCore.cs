/*
 * Runs a shutdown or reboot job in order: validate the parameters, enable the shutdown privilege,
 * then report success with the shutdown itself handed back as a post-action callback.
 */
using System.Text.Json;
using System.Threading;

namespace NorriNia.Core.Jobs;

internal static class DevicePowerHandlerCore
{
    public static JobActionResult Execute(
        bool reboot,
        JsonElement parameters,
        ISystemPowerOperations power,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!DevicePowerParameters.TryParse(parameters, out var parsed, out var failure))
        {
            return failure!;
        }

        // TryParse always sets RebootAfterShutdown to false, so the request is rebuilt here with
        // the caller's reboot flag.
        var request = new SystemPowerRequest
        {
            RebootAfterShutdown = reboot,
            DelaySeconds = parsed!.DelaySeconds,
            Message = parsed.Message,
            ForceAppsClosed = parsed.ForceAppsClosed,
        };

        if (!power.TryEnableShutdownPrivilege(out var privCode, out var privMessage))
        {
            return JobActionResult.Fail(
                privCode ?? "privilege_unavailable",
                privMessage ?? "SE_SHUTDOWN_NAME is unavailable.");
        }

        // A final cancellation check before success is reported and the shutdown callback is
        // handed out.
        cancellationToken.ThrowIfCancellationRequested();

        // The lambda does not start the shutdown here; its return value and out values are
        // discarded, so this result does not reflect whether the shutdown call succeeded.
        return JobActionResult.Ok(
            DevicePowerParameters.BuildSuccessResult(request, reboot),
            postAction: () => power.TryInitiateSystemShutdown(request, out _, out _));
    }
}
