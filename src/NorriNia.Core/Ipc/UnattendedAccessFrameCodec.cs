using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>Length-prefixed JSON frames for the unattended-access IPC envelope (fixed <c>schema_version</c>).</summary>
public static class UnattendedAccessFrameCodec
{
    public static Task WriteAsync(Stream stream, string type, UnattendedAccessIpcPayload payload, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!UnattendedAccessIpcMessageTypes.IsAllowed(type))
        {
            throw new InvalidOperationException($"Disallowed unattended-access IPC type '{type}'.");
        }

        var envelope = new UnattendedAccessIpcEnvelope
        {
            SchemaVersion = ContractVersions.UnattendedAccessIpcSchemaVersion,
            Type = type,
            Payload = payload
        };
        return PipeFrameIo.WriteAsync(stream, envelope, UnattendedAccessPipe.MaxFrameBytes, "unattended-access", ct);
    }

    /// <summary>
    /// Null only on a clean end of stream before a frame; a bad frame, schema or type throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static async Task<UnattendedAccessIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var envelope = await PipeFrameIo.ReadAsync<UnattendedAccessIpcEnvelope>(
            stream, UnattendedAccessPipe.MaxFrameBytes, "unattended-access", ct).ConfigureAwait(false);
        if (envelope is null) return null;

        if (envelope.SchemaVersion != ContractVersions.UnattendedAccessIpcSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported unattended-access IPC schema_version {envelope.SchemaVersion}.");
        }

        if (string.IsNullOrWhiteSpace(envelope.Type) || !UnattendedAccessIpcMessageTypes.IsAllowed(envelope.Type))
        {
            throw new InvalidDataException($"Disallowed or missing unattended-access IPC type '{envelope.Type}'.");
        }

        return envelope;
    }
}
