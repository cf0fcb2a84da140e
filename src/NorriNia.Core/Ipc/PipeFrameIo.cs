using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Ipc;

/// <summary>
/// The framing every local pipe shares with <see cref="SupportTicketFrameCodec"/>: a 4-byte
/// little-endian length, then the UTF-8 JSON envelope written with <see cref="AgentJson.Options"/>.
/// The per-pipe codecs add their type and schema checks on top.
/// </summary>
internal static class PipeFrameIo
{
    public static async Task WriteAsync<T>(Stream stream, T envelope, int maxJsonBytes, string pipeKind, CancellationToken ct)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(envelope, AgentJson.Options);
        if (json.Length > maxJsonBytes)
        {
            throw new InvalidOperationException($"{pipeKind} IPC frame exceeds {maxJsonBytes} bytes.");
        }

        byte[] frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), (uint)json.Length);
        json.CopyTo(frame.AsSpan(4));
        // One write per frame, so a reader never sees a prefix without its body from this call.
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null on a clean end of stream before a frame; a bad length, a cut-off frame or malformed JSON
    /// throws <see cref="InvalidDataException"/> (or <see cref="EndOfStreamException"/>).
    /// </summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, int maxJsonBytes, string pipeKind, CancellationToken ct)
        where T : class
    {
        byte[] lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, pipeKind, ct).ConfigureAwait(false)) return null;

        uint declared = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf);
        // Checked before allocating, so a bad prefix cannot force a large buffer.
        if (declared == 0 || declared > maxJsonBytes)
        {
            throw new InvalidDataException($"Rejected {pipeKind} IPC frame length {declared} (max {maxJsonBytes}).");
        }

        var body = new byte[(int)declared];
        if (!await ReadExactAsync(stream, body, pipeKind, ct).ConfigureAwait(false))
        {
            throw new EndOfStreamException($"Truncated {pipeKind} IPC frame.");
        }

        try
        {
            return JsonSerializer.Deserialize<T>(body, AgentJson.Options)
                ?? throw new InvalidDataException($"{pipeKind} IPC envelope deserialized to null.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Malformed {pipeKind} IPC JSON.", ex);
        }
    }

    /// <summary>
    /// Client end of a local pipe; disposed here on any connect failure, including timeout or
    /// cancellation, and owned by the caller on success.
    /// </summary>
    public static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, TimeSpan connectTimeout, CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync((int)connectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, string pipeKind, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (offset == 0) return false;
                throw new EndOfStreamException($"Truncated {pipeKind} IPC frame.");
            }

            offset += read;
        }

        return true;
    }
}
