/*
 * Handles an inventory refresh job by running two collectors in order, the legacy one and then the
 * device one, and packing both into one successful result flagged as completing both inventory and
 * device. The device collector receives the identity's DeviceId, the source string "job" and the
 * cancellation token. The legacy collector takes no arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;
using NorriNia.Core.Inventory;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Returns the legacy inventory payload together with the device inventory
/// payload and its content hash.
/// </summary>
public sealed class InventoryRefreshHandler : IJobActionHandler
{
    private readonly InventoryCollector _legacy;
    private readonly DeviceInventoryCollector _device;

    public InventoryRefreshHandler(
        InventoryCollector legacy,
        DeviceInventoryCollector device)
    {
        _legacy = legacy ?? throw new ArgumentNullException(nameof(legacy));
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    /// <summary>
    /// Builds the device collector from this assembly's version, falling back to "0.0.0" when the
    /// assembly has none.
    /// </summary>
    public InventoryRefreshHandler(InventoryCollector legacy)
        : this(
            legacy,
            new DeviceInventoryCollector(
                typeof(InventoryRefreshHandler).Assembly.GetName().Version?.ToString() ?? "0.0.0"))
    {
    }

    public string ActionType => JobActions.InventoryRefresh;

    public int ActionVersion => JobActions.InventoryRefreshVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front; the legacy Collect is not given the token.
        cancellationToken.ThrowIfCancellationRequested();

        var legacyPayload = _legacy.Collect();
        var device = _device.Collect(context.Identity.DeviceId, "job", cancellationToken);

        // The legacy payload becomes the main result, while the device payload and its hash travel
        // alongside it.
        return Task.FromResult(JobActionResult.Ok(
            legacyPayload,
            completesInventory: true,
            completesDevice: true,
            devicePayload: device.Payload,
            contentHash: device.ContentHash));
    }
}
