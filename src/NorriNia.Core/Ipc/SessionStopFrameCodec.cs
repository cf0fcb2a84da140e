using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Ipc;

/// <summary>Length-prefixed JSON frames for the session-stop IPC envelope (fixed <c>schema_version</c>).</summary>
public static class SessionStopFrameCodec
{
    public static Task WriteAsync(Stream stream, string type, SessionStopIpcPayload payload, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!SessionStopIpcMessageTypes.IsAllowed(type))
        {
            throw new InvalidOperationException($"Disallowed session-stop IPC type '{type}'.");
        }

        var envelope = new SessionStopIpcEnvelope
        {
            SchemaVersion = ContractVersions.SessionStopIpcSchemaVersion,
            Type = type,
            Payload = payload
        };
        return PipeFrameIo.WriteAsync(stream, envelope, SessionStopPipe.MaxFrameBytes, "session-stop", ct);
    }

    /// <summary>
    /// Null only on a clean end of stream before a frame; a bad frame, schema or type throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static async Task<SessionStopIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var envelope = await PipeFrameIo.ReadAsync<SessionStopIpcEnvelope>(
            stream, SessionStopPipe.MaxFrameBytes, "session-stop", ct).ConfigureAwait(false);
        if (envelope is null) return null;

        if (envelope.SchemaVersion != ContractVersions.SessionStopIpcSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported session-stop IPC schema_version {envelope.SchemaVersion}.");
        }

        if (string.IsNullOrWhiteSpace(envelope.Type) || !SessionStopIpcMessageTypes.IsAllowed(envelope.Type))
        {
            throw new InvalidDataException($"Disallowed or missing session-stop IPC type '{envelope.Type}'.");
        }

        return envelope;
    }
}
