using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Consent;

/// <summary>
/// Length-prefixed UTF-8 JSON frames for the consent pipe between the service and the Consent app.
/// </summary>
public static class ConsentFrameCodec
{
    /// <summary>
    /// Frame layout: a 4-byte little-endian body length, then the UTF-8 JSON envelope.
    /// </summary>
    public static byte[] Encode(string type, ConsentIpcPayload payload)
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
        var json = JsonSerializer.SerializeToUtf8Bytes(envelope, AgentJson.Options);
        if (json.Length > ConsentPromptService.MaxFrameBytes)
            throw new InvalidOperationException($"consent IPC frame exceeds {ConsentPromptService.MaxFrameBytes} bytes.");

        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)json.Length);
        json.CopyTo(frame.AsSpan(4));
        return frame;
    }

    public static async Task WriteAsync(Stream stream, string type, ConsentIpcPayload payload, CancellationToken ct)
    {
        var frame = Encode(type, payload);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null only when the stream ends cleanly before a frame or before its body; a corrupt
    /// frame throws InvalidDataException.
    /// </summary>
    public static async Task<ConsentIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, ct).ConfigureAwait(false))
            return null;

        var length = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        if (length == 0 || length > ConsentPromptService.MaxFrameBytes)
            throw new InvalidDataException($"Rejected consent IPC frame length {length} (max {ConsentPromptService.MaxFrameBytes}).");

        var body = new byte[(int)length];
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false))
            return null;

        ConsentIpcEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ConsentIpcEnvelope>(body, AgentJson.Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed consent IPC JSON.", ex);
        }

        if (envelope is null)
            throw new InvalidDataException("consent IPC envelope deserialized to null.");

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

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (offset == 0)
                    return false;
                throw new EndOfStreamException("Truncated consent IPC frame.");
            }

            offset += read;
        }

        return true;
    }
}
