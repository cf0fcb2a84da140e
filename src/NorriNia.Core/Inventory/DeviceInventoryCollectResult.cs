using System.Text.Json;

namespace NorriNia.Core.Inventory;

/// <summary>One collected inventory snapshot, ready for the service to upload.</summary>
public sealed class DeviceInventoryCollectResult
{
    /// <summary>The collector's JSON object — sections plus a <c>warnings</c> array.</summary>
    public required JsonElement Payload { get; init; }

    /// <summary>SHA-256/hex of the serialized <see cref="Payload"/>, the dedupe key.</summary>
    public required string ContentHash { get; init; }

    /// <summary>Generated in ONE place (the caller); both request bodies carry this value.</summary>
    public required Guid SnapshotId { get; init; }
}
