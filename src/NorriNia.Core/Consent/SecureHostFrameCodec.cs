/*
 * Moves secure-host IPC envelopes over a stream as frames made of a 4-byte little-endian body
 * length followed by UTF-8 JSON. Encode checks the type against the allow-list, serializes the
 * envelope and caps the body size, and WriteAsync sends that frame and flushes it. ReadAsync does
 * the reverse: it reads the prefix and body through ReadExactAsync, then rejects bad lengths,
 * malformed JSON, a foreign schema version or a type outside the allow-list.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using NorriNia.Contracts;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Consent;

/// <summary>
/// Length-prefixed JSON frames on the secure-host named pipe. Envelope
/// <c>type</c> (SchemaVersion 1) must pass <see cref="SecureHostIpcMessageTypes.IsAllowed"/>.
/// </summary>
public static class SecureHostFrameCodec
{
    public static byte[] Encode(string type, SecureHostIpcPayload payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(payload);
        if (!SecureHostIpcMessageTypes.IsAllowed(type))
        {
            throw new InvalidOperationException($"Rejected unknown SecureHost IPC type '{type}'.");
        }

        var envelope = new SecureHostIpcEnvelope { SchemaVersion = ContractVersions.SecureHostIpcSchemaVersion, Type = type, Payload = payload };
        var body = JsonSerializer.SerializeToUtf8Bytes(envelope, AgentJson.Options);
        // The cap covers the JSON body alone, the same limit ReadAsync puts on the prefix value,
        // so a 16384-byte body still goes out as a 16388-byte frame.
        if (body.Length > SecureHostPipe.MaxFrameBytes)
        {
            throw new InvalidOperationException($"secure host IPC frame exceeds {SecureHostPipe.MaxFrameBytes} bytes.");
        }

        // Example: a 100-byte body yields a 104-byte frame whose first four bytes are 64 00 00 00.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)body.Length);
        body.CopyTo(frame.AsSpan(4));
        return frame;
    }

    /// <summary>Write one length-prefixed frame. Caller owns serialization of writes across tasks.</summary>
    public static async Task WriteAsync(
        Stream stream,
        string type,
        SecureHostIpcPayload payload,
        CancellationToken ct)
    {
        // Encoding finishes before any write, so a rejected type or oversized body throws with
        // nothing sent on the stream.
        var frame = Encode(type, payload);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Read one frame. Returns null on clean end-of-stream before any length byte.</summary>
    public static async Task<SecureHostIpcEnvelope?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, ct).ConfigureAwait(false))
        {
            // Null means the peer closed between frames; a stream that ends partway through the
            // prefix throws EndOfStreamException from ReadExactAsync instead.
            return null;
        }

        var n = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        // The length is checked before allocating, so the body buffer never exceeds MaxFrameBytes
        // whatever the peer sends.
        if (n == 0 || n > SecureHostPipe.MaxFrameBytes)
        {
            throw new InvalidDataException($"Rejected secure host IPC frame length {n} (max {SecureHostPipe.MaxFrameBytes}).");
        }

        var body = new byte[n];
        // A body that ends early throws inside ReadExactAsync, because offset is nonzero only
        // after a partial read; a body with no byte at all is just as truncated after its prefix.
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false))
        {
            throw new EndOfStreamException("Truncated secure host IPC frame.");
        }

        SecureHostIpcEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SecureHostIpcEnvelope>(body, AgentJson.Options);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed secure host IPC JSON.", ex);
        }

        if (envelope is null)
        {
            throw new InvalidDataException("secure host IPC envelope deserialized to null.");
        }

        // After parsing, the envelope must carry the current schema version and a nonblank,
        // allowed type, the same rules Encode applies; each failure raises InvalidDataException.
        if (envelope.SchemaVersion != ContractVersions.SecureHostIpcSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported secure host IPC schema_version {envelope.SchemaVersion}.");
        }

        if (string.IsNullOrWhiteSpace(envelope.Type))
        {
            throw new InvalidDataException("secure host IPC type is missing.");
        }

        if (!SecureHostIpcMessageTypes.IsAllowed(envelope.Type))
        {
            throw new InvalidDataException(
                $"Rejected unknown SecureHost IPC type '{envelope.Type}'.");
        }

        return envelope;
    }

    /// <summary>
    /// Fills the whole buffer, looping because one ReadAsync may return fewer bytes than asked. It
    /// returns false only when the stream ends before the first byte and throws once some bytes
    /// have arrived, so callers can tell a clean close from a cut-off frame.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return offset == 0 ? false : throw new EndOfStreamException("Truncated secure host IPC frame.");
            }

            offset += read;
        }

        return true;
    }
}
