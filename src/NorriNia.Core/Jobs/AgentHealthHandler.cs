/*
 * Answers a health job with a snapshot of agent state (version, current UTC time, queue depth,
 * identity presence and gateway contract version), returned as an already-completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;

namespace NorriNia.Core.Jobs;

public sealed class AgentHealthHandler : IJobActionHandler
{
    public string ActionType => JobActions.AgentHealth;

    public int ActionVersion => JobActions.AgentHealthVersion;

    public Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = new Dictionary<string, object?>
        {
            ["agent_version"] = context.AgentVersion,
            ["utc_now"] = DateTimeOffset.UtcNow,
            ["queue_depth"] = context.QueueDepth,
            ["identity_present"] = IsIdentityPresent(context.Identity),
            ["contract_version"] = ContractVersions.Gateway,
        };

        // When no inventory has run yet, the key is left out entirely rather than written as null.
        if (context.LastInventoryAt.HasValue)
        {
            result["last_inventory_at"] = context.LastInventoryAt.Value;
        }

        // Serializing and reparsing turns the dictionary into a JsonElement; Clone is required
        // because the using disposes the document before the caller reads the element.
        using var doc = JsonDocument.Parse(
            JsonSerializer.Serialize(result, AgentJson.Options)
        );
        return Task.FromResult(JobActionResult.Ok(doc.RootElement.Clone()));
    }

    /// <summary>
    /// Both parts must be set: a non-empty DeviceId and a Uid with non-whitespace text, otherwise
    /// false.
    /// </summary>
    private static bool IsIdentityPresent(DeviceIdentity identity)
    {
        return identity.DeviceId != Guid.Empty && !string.IsNullOrWhiteSpace(identity.Uid);
    }
}
