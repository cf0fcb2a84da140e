namespace NorriNia.Contracts.Wss;

/// <summary>JSON Schema id literals for inventory.</summary>
public static class InventoryV1Schemas
{
    public const string DeviceInventory = "obvaza.rmm.device-inventory";
    public const string SoftwareInventory = "obvaza.rmm.software-inventory";
}

/// <summary>Software inventory chunk limits.</summary>
public static class InventorySoftwareChunkLimits
{
    /// <summary>
    /// Up to 500 items per chunk and 40 chunks, so at most 20000 items per snapshot.
    /// </summary>
    public const int MaxItemsPerChunk = 500;
    public const int MaxChunkCount = 40;
}
