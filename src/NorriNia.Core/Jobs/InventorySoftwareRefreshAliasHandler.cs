/*
 * Delegates entirely to the wrapped handler: context and token pass through unchanged and the
 * inner task is returned as is, so cancellation and results are the inner handler's.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Alias handler that forwards the underscore action type to the software
/// inventory refresh handler.
/// </summary>
public sealed class InventorySoftwareRefreshAliasHandler : IJobActionHandler
{
    private readonly InventorySoftwareRefreshHandler _inner;

    public InventorySoftwareRefreshAliasHandler(
        InventorySoftwareRefreshHandler inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public string ActionType => JobActions.InventorySoftwareRefresh;

    /// <summary>
    /// Shares the version constant with the wrapped handler, so changing it moves both action types
    /// together.
    /// </summary>
    public int ActionVersion => JobActions.InventorySoftwareRefreshVersion;

    public Task<JobActionResult> ExecuteAsync(
        JobActionContext context,
        CancellationToken cancellationToken)
    {
        return _inner.ExecuteAsync(context, cancellationToken);
    }
}
