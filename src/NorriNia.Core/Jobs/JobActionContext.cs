using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;

namespace NorriNia.Core.Jobs;

/// <summary>
/// What a handler gets besides its token: the dispatch, the device identity and agent facts.
/// </summary>
public sealed class JobActionContext
{
    public required JobDispatchPayload Dispatch { get; init; }

    public required DeviceIdentity Identity { get; init; }

    public required string AgentVersion { get; init; }

    public int QueueDepth { get; init; }

    public DateTimeOffset? LastInventoryAt { get; init; }
}
