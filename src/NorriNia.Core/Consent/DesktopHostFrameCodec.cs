/*
 * Converts outbound IPC messages into frames made of a 4-byte little-endian length and a UTF-8
 * JSON envelope, and reads such frames back from a stream. Both directions enforce the same three
 * rules: the type must pass the allowlist, the schema version must match, and the size must stay
 * within DesktopHostPipe.MaxFrameBytes. WriteAsync encodes a frame, then writes and flushes it.
 * ReadAsync reads the prefix and then the body through ReadExactAsync before validating the
 * envelope. The class holds no state.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Consent;

/// <summary>
/// Length-prefixed UTF-8 JSON frames for AgentCore ↔ DesktopHost IPC.
/// </summary>
public static class DesktopHostFrameCodec
{
    /// <summary>
    /// Builds the whole frame in one array. For example, a 100-byte JSON body yields a 104-byte
    /// frame whose first bytes are 0x64, 0, 0, 0.
    /// </summary>
    public static byte[] Encode(string type, DesktopHostIpcPayload payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(payload);

        // Checking the type on send as well as on receive means a frame this process writes is
        // never one its own reader would reject by type.
        if (!DesktopHostIpcMessageTypes.IsAllowed(type))
            throw new InvalidOperationException($"Rejected unknown DesktopHost IPC type '{type}'.");

        var envelope = new DesktopHostIpcEnvelope { SchemaVersion = ContractVersions.DesktopHostIpcSchemaVersion, Type = type, Payload = payload };
        var json = JsonSerializer.SerializeToUtf8Bytes(envelope, AgentJson.Options);
        // The limit covers only the JSON, so a complete frame can be up to MaxFrameBytes + 4
        // bytes.
        if (json.Length > DesktopHostPipe.MaxFrameBytes)
            throw new InvalidOperationException($"desktop host IPC frame exceeds {DesktopHostPipe.MaxFrameBytes} bytes.");

        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)json.Length);
        json.CopyTo(frame.AsSpan(4));
        return frame;
    }

    /// <summary>
    /// Nothing here serializes concurrent writers, so callers sharing a stream must do that
    /// themselves, as the bridge does with its write semaphore.
    /// </summary>
    public static async Task WriteAsync(Stream stream, string type, DesktopHostIpcPayload payload, CancellationToken ct)
    {
        var bytes = Encode(type, payload);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the stream ends cleanly, meaning before the first byte of the prefix or
    /// before the first byte of the body. Partial reads, a bad length and any invalid envelope
    /// throw instead.
    /// </summary>
    public static async Task<DesktopHostIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, ct).ConfigureAwait(false))
            return null;

        var length = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        // The bound is checked before the body buffer is allocated, so a corrupt prefix cannot
        // force a huge allocation. It also keeps the cast to int below within range.
        if (length == 0 || length > DesktopHostPipe.MaxFrameBytes)
            throw new InvalidDataException($"Rejected desktop host IPC frame length {length} (max {DesktopHostPipe.MaxFrameBytes}).");

        var body = new byte[(int)length];
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false))
            return null;

        DesktopHostIpcEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<DesktopHostIpcEnvelope>(body, AgentJson.Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed desktop host IPC JSON.", ex);
        }

        if (envelope is null)
            throw new InvalidDataException("desktop host IPC envelope deserialized to null.");

        if (envelope.SchemaVersion != ContractVersions.DesktopHostIpcSchemaVersion)
            throw new InvalidDataException($"Unsupported desktop host IPC schema_version {envelope.SchemaVersion}.");

        if (string.IsNullOrWhiteSpace(envelope.Type))
            throw new InvalidDataException("desktop host IPC type is missing.");

        if (!DesktopHostIpcMessageTypes.IsAllowed(envelope.Type))
            throw new InvalidDataException($"Rejected unknown DesktopHost IPC type '{envelope.Type}'.");

        return envelope;
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than requested. Reaching end of
    /// stream at offset 0 counts as a clean close and returns false, while reaching it midway
    /// throws.
    /// </summary>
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
                throw new EndOfStreamException("Truncated desktop host IPC frame.");
            }

            offset += read;
        }

        return true;
    }
}
