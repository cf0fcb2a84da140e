using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>Length-prefixed JSON frames for the <c>agent.status</c> push (fixed <c>schema_version</c>).</summary>
public static class AgentStatusFrameCodec
{
    public static Task WriteAsync(Stream stream, AgentStatusSnapshot snapshot, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var envelope = new AgentStatusEnvelope
        {
            SchemaVersion = ContractVersions.AgentStatusSchemaVersion,
            Type = AgentStatusMessageTypes.AgentStatus,
            Payload = snapshot
        };
        return PipeFrameIo.WriteAsync(stream, envelope, AgentStatusPipe.MaxFrameBytes, "agent-status", ct);
    }

    /// <summary>
    /// Null only on a clean end of stream before a frame; a bad frame, schema, type or a missing
    /// payload throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static async Task<AgentStatusEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var envelope = await PipeFrameIo.ReadAsync<AgentStatusEnvelope>(
            stream, AgentStatusPipe.MaxFrameBytes, "agent-status", ct).ConfigureAwait(false);
        if (envelope is null) return null;

        if (envelope.SchemaVersion != ContractVersions.AgentStatusSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported agent-status IPC schema_version {envelope.SchemaVersion}.");
        }

        if (!string.Equals(envelope.Type, AgentStatusMessageTypes.AgentStatus, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Disallowed or missing agent-status IPC type '{envelope.Type}'.");
        }

        if (envelope.Payload is null)
        {
            throw new InvalidDataException("agent.status payload is missing.");
        }

        return envelope;
    }
}
