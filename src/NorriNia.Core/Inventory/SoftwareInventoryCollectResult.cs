using System.Text.Json;

namespace NorriNia.Core.Inventory;

/// <summary>One software snapshot: its chunks in send order, the whole-list hash and the summary.</summary>
public sealed class SoftwareInventoryCollectResult
{
    public required IReadOnlyList<JsonElement> Chunks { get; init; }

    public required string ContentHash { get; init; }

    public required Guid SnapshotId { get; init; }

    /// <summary>Total item count across all chunks.</summary>
    public required int ItemCount { get; init; }

    /// <summary>The summary the job returns as its result.</summary>
    public required JsonElement Summary { get; init; }
}
