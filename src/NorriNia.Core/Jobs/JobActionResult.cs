using System.Text.Json;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Outcome of one job action. The inventory extras and the post action are for the host that
/// reports the result and runs the action after it.
/// </summary>
public sealed class JobActionResult
{
    public bool Success { get; private init; }

    public JsonElement? Result { get; private init; }

    public string? ErrorCode { get; private init; }

    public string? ErrorMessage { get; private init; }

    public bool RequestSoftwareInventoryPublish { get; set; }

    public bool CompletesInventory { get; private init; }

    public bool CompletesDevice { get; private init; }

    public JsonElement? DevicePayload { get; private init; }

    public string? ContentHash { get; private init; }

    public bool CompletesSoftware { get; private init; }

    public IReadOnlyList<JsonElement>? SoftwareChunks { get; private init; }

    public string? SoftwareContentHash { get; private init; }

    public Action? PostAction { get; private init; }

    public static JobActionResult Ok(
        JsonElement result,
        bool completesInventory = false,
        bool completesDevice = false,
        JsonElement? devicePayload = null,
        string? contentHash = null,
        bool completesSoftware = false,
        IReadOnlyList<JsonElement>? softwareChunks = null,
        string? softwareContentHash = null,
        Action? postAction = null) => new()
    {
        Success = true,
        Result = result,
        CompletesInventory = completesInventory,
        CompletesDevice = completesDevice,
        DevicePayload = devicePayload,
        ContentHash = contentHash,
        CompletesSoftware = completesSoftware,
        SoftwareChunks = softwareChunks,
        SoftwareContentHash = softwareContentHash,
        PostAction = postAction
    };

    public static JobActionResult Fail(string errorCode, string errorMessage, JsonElement? result = null) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        ErrorMessage = errorMessage,
        Result = result
    };
}
