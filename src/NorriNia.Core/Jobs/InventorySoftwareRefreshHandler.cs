/*
 * Handles the software inventory refresh job. It checks cancellation, has the software collector
 * gather data for the identity's DeviceId with "job" as source, and returns the collector's
 * summary as the result, with its chunks and content hash attached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Core.Inventory;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

public sealed class InventorySoftwareRefreshHandler : IJobActionHandler
{
    private readonly SoftwareInventoryCollector _software;

    public InventorySoftwareRefreshHandler(
        SoftwareInventoryCollector software)
    {
        _software = software ?? throw new ArgumentNullException(nameof(software));
    }

    /// <summary>
    /// Builds the collector from this assembly's version, or "0.0.0" when the assembly has none.
    /// </summary>
    public InventorySoftwareRefreshHandler()
        : this(
            new SoftwareInventoryCollector(
                typeof(InventorySoftwareRefreshHandler).Assembly.GetName().Version?.ToString()
                    ?? "0.0.0"))
    {
    }

    public string ActionType => JobActions.InventorySoftwareRefreshCanonical;

    public int ActionVersion => JobActions.InventorySoftwareRefreshVersion;

    public Task<JobActionResult> ExecuteAsync(
        JobActionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = _software.Collect(
            context.Identity.DeviceId,
            "job",
            cancellationToken);

        // Both completion flags are false and no device payload or hash is given; the unnamed true
        // flag, the chunks and the software content hash carry the collected data.
        return Task.FromResult(JobActionResult.Ok(
            result.Summary,
            completesInventory: false,
            completesDevice: false,
            null,
            null,
            true,
            result.Chunks,
            result.ContentHash));
    }
}
