using System.IO;
using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Ipc;

namespace NorriNia.Core.Consent;

/// <summary>
/// Length-prefixed UTF-8 JSON frames (<see cref="PipeFrameIo"/>) for the consent pipe between the
/// service and the Consent app.
/// </summary>
public static class ConsentFrameCodec
{
    public static Task WriteAsync(Stream stream, string type, ConsentIpcPayload payload, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(payload);
        if (!IsAllowed(type))
            throw new InvalidOperationException($"Rejected unknown consent IPC type '{type}'.");

        var envelope = new ConsentIpcEnvelope
        {
            SchemaVersion = ContractVersions.ConsentIpcSchemaVersion,
            Type = type,
            Payload = payload
        };
        return PipeFrameIo.WriteAsync(stream, envelope, ConsentPromptService.MaxFrameBytes, "consent", ct);
    }

    /// <summary>
    /// Returns null only when the stream ends cleanly before a frame; a corrupt or cut-off frame
    /// throws InvalidDataException or EndOfStreamException.
    /// </summary>
    public static async Task<ConsentIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var envelope = await PipeFrameIo.ReadAsync<ConsentIpcEnvelope>(
            stream, ConsentPromptService.MaxFrameBytes, "consent", ct).ConfigureAwait(false);
        if (envelope is null)
            return null;

        if (envelope.SchemaVersion != ContractVersions.ConsentIpcSchemaVersion)
            throw new InvalidDataException($"Unsupported consent IPC schema_version {envelope.SchemaVersion}.");

        // The envelope starts with an empty type and a null payload, so both are checked here.
        if (!IsAllowed(envelope.Type) || envelope.Payload is null)
            throw new InvalidDataException($"Rejected consent IPC message '{envelope.Type}' or missing payload.");

        return envelope;
    }

    private static bool IsAllowed(string? type) =>
        string.Equals(type, ConsentIpcMessageTypes.ConsentPrompt, StringComparison.Ordinal)
        || string.Equals(type, ConsentIpcMessageTypes.ConsentDecision, StringComparison.Ordinal);
}
