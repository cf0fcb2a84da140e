/*
 * Defines a binary protocol that sends an RGB surface as lossless BGRA tiles, along with helpers
 * that cut, compress, chunk and copy back those tiles. Every message starts with a 10-byte
 * little-endian header written by WriteCommonHeader, holding the version, type, epoch and
 * revision. The TryWrite methods add fixed-size bodies after that header, and TryParse reads them
 * back into an RgbRefinementMessage, checking exact lengths and limits. A sent tile goes through
 * TryExtractTile, CompressTile and SplitChunks, and each chunk gets a header from
 * TryWriteTileChunkHeader. On the receiving side the counterparts are TryParse, TryDecompressTile
 * and BlitTile.
 */
using System;
using System.Buffers.Binary;

namespace NorriNia.Contracts.Ipc;

/// <summary>Lossless RGB-v1 tile protocol.</summary>
public static class RgbRefinementWire
{
    public const byte ProtocolVersion = 1;
    public const string Label = "obvaza-ra-rgb-v1";
    public const ushort NegotiatedStreamId = 3;
    /// <summary>
    /// Upper bound for one whole message, header included; TryParse rejects anything longer, and
    /// tile chunk payloads are sized to fit under it.
    /// </summary>
    public const int MaxAppMessageBytes = 16384;
    /// <summary>
    /// Tiles are at most 128 pixels on each side; Caps messages advertise this value and TryParse
    /// rejects a peer that reports any other.
    /// </summary>
    public const int MaxTileEdge = 128;

    /// <summary>Compressed assembly cap (~8 MiB).</summary>
    public const int MaxAssemblyBytes = 8 * 1024 * 1024;

    /// <summary>Max buffered bytes toward peer across active tile sends.</summary>
    public const int MaxBufferedSendBytes = MaxAppMessageBytes * 16;

    public const int MaxInFlightSnapshots = 1;

    public const byte PixelFormatBgra8 = 1;
    public const byte CompressionRaw = 0;
    public const byte CompressionZstd = 1;

    public const byte TypeCaps = 1;
    public const byte TypeCapsAck = 2;
    public const byte TypeInvalidate = 3;
    public const byte TypeSnapshotBegin = 4;
    public const byte TypeTileChunk = 5;
    public const byte TypeSnapshotEnd = 6;
    public const byte TypeSnapshotCancel = 7;

    /// <summary>
    /// Wire sizes in bytes: version at 0, type at 1, epoch at 2 and revision at 6 make the common
    /// header, and each fixed size below includes it; the tile chunk size covers only its header,
    /// not the payload.
    /// </summary>
    public const int CommonHeaderBytes = 10;
    public const int CapsMessageBytes = 13;
    public const int SnapshotBeginBytes = 20;
    public const int SnapshotEndBytes = 14;
    public const int TileChunkHeaderBytes = 46;

    public const byte CapsFlagRefinementV1 = 1;

    /// <summary>
    /// 16384 - 46 = 16338 bytes of payload fit in one tile chunk.
    /// </summary>
    public static int MaxTileChunkPayloadBytes => MaxAppMessageBytes - TileChunkHeaderBytes;

    /// <summary>
    /// Layout is the common header, one flag byte at offset 10 with the refinement bit set, then
    /// the maximum tile edge as a little-endian ushort at 11, for 13 bytes; a short dest returns
    /// false with nothing written.
    /// </summary>
    public static bool TryWriteCaps(Span<byte> dest, uint epoch, uint revision, out int written)
    {
        written = 0;
        if (dest.Length < CapsMessageBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeCaps, epoch, revision);
        dest[CommonHeaderBytes] = CapsFlagRefinementV1;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[11..], MaxTileEdge);
        written = CapsMessageBytes;
        return true;
    }

    /// <summary>
    /// Same 13-byte body as TryWriteCaps, differing only in the type byte, so the parser handles
    /// both in one case.
    /// </summary>
    public static bool TryWriteCapsAck(Span<byte> dest, uint epoch, uint revision, out int written)
    {
        written = 0;
        if (dest.Length < CapsMessageBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeCapsAck, epoch, revision);
        dest[CommonHeaderBytes] = CapsFlagRefinementV1;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[11..], MaxTileEdge);
        written = CapsMessageBytes;
        return true;
    }

    /// <summary>
    /// An invalidate message is the bare 10-byte header, and TryParse requires exactly that length.
    /// </summary>
    public static bool TryWriteInvalidate(Span<byte> dest, uint epoch, uint revision, out int written)
    {
        written = 0;
        if (dest.Length < CommonHeaderBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeInvalidate, epoch, revision);
        written = CommonHeaderBytes;
        return true;
    }

    /// <summary>
    /// Body after the header is snapshot id (uint32 at 10), surface width (14), height (16) and
    /// tile count (18), 20 bytes in all; nothing is checked here, but TryParse rejects a width or
    /// height below 2.
    /// </summary>
    public static bool TryWriteSnapshotBegin(
        Span<byte> dest,
        uint epoch,
        uint revision,
        uint snapshotId,
        ushort width,
        ushort height,
        ushort tileCount,
        out int written)
    {
        written = 0;
        if (dest.Length < SnapshotBeginBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeSnapshotBegin, epoch, revision);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[CommonHeaderBytes..], snapshotId);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[14..], width);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[16..], height);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[18..], tileCount);
        written = SnapshotBeginBytes;
        return true;
    }

    public static bool TryWriteSnapshotEnd(
        Span<byte> dest,
        uint epoch,
        uint revision,
        uint snapshotId,
        out int written)
    {
        written = 0;
        if (dest.Length < SnapshotEndBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeSnapshotEnd, epoch, revision);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[CommonHeaderBytes..], snapshotId);
        written = SnapshotEndBytes;
        return true;
    }

    /// <summary>
    /// Cancel shares the 14-byte End layout of header plus snapshot id and differs only in its type
    /// byte.
    /// </summary>
    public static bool TryWriteSnapshotCancel(
        Span<byte> dest,
        uint epoch,
        uint revision,
        uint snapshotId,
        out int written)
    {
        written = 0;
        if (dest.Length < SnapshotEndBytes)
        {
            return false;
        }

        WriteCommonHeader(dest, TypeSnapshotCancel, epoch, revision);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[CommonHeaderBytes..], snapshotId);
        written = SnapshotEndBytes;
        return true;
    }

    public static bool TryWriteTileChunkHeader(Span<byte> dest, in RgbTileChunkHeader header, out int written)
    {
        written = 0;
        if (dest.Length < TileChunkHeaderBytes)
        {
            return false;
        }

        // Checks version, type, pixel format, tile edge bounds, chunk index and payload size
        // before writing; compression, row stride and the size fields are written as given, while
        // IsValidTileChunkHeader on the parsing side checks those as well.
        if (header.ProtocolVersion != ProtocolVersion ||
            header.MessageType != TypeTileChunk ||
            header.PixelFormat != PixelFormatBgra8 ||
            header.Width == 0 || header.Height == 0 ||
            header.Width > MaxTileEdge || header.Height > MaxTileEdge ||
            header.ChunkCount == 0 ||
            header.ChunkIndex >= header.ChunkCount ||
            header.ChunkPayloadSize > MaxTileChunkPayloadBytes)
        {
            return false;
        }

        // These offsets mirror the reads in TryParse; moving a field needs the same change there
        // and in TileChunkHeaderBytes.
        WriteCommonHeader(dest, TypeTileChunk, header.Epoch, header.Revision);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[CommonHeaderBytes..], header.SnapshotId);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[14..], header.TileId);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[16..], header.X);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[18..], header.Y);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[20..], header.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[22..], header.Height);
        dest[24] = header.PixelFormat;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[25..], header.RowStride);
        dest[27] = header.Compression;
        BinaryPrimitives.WriteUInt32LittleEndian(dest[28..], header.UncompressedSize);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[32..], header.CompressedTotalSize);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[36..], header.ChunkIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[38..], header.ChunkCount);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[40..], header.ChunkPayloadSize);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[42..], header.Crc32);
        written = TileChunkHeaderBytes;
        return true;
    }

    /// <summary>
    /// Returns true only for a well-formed message of a known type. parsed can be filled in even
    /// when the result is false, as with Caps carrying a wrong flag or edge or SnapshotBegin with a
    /// too-small surface, so callers must check the return value before using it.
    /// </summary>
    public static bool TryParse(
        ReadOnlySpan<byte> message,
        out RgbRefinementMessage parsed)
    {
        parsed = default;

        // Rejects messages shorter than the common header or longer than one application message
        // before any field is read.
        if (message.Length < CommonHeaderBytes || message.Length > MaxAppMessageBytes)
        {
            return false;
        }

        var protocolVersion = message[0];
        var messageType = message[1];
        if (protocolVersion != ProtocolVersion)
        {
            return false;
        }

        var epoch = BinaryPrimitives.ReadUInt32LittleEndian(message[2..]);
        var revision = BinaryPrimitives.ReadUInt32LittleEndian(message[6..]);

        switch (messageType)
        {
            case TypeCaps:
            case TypeCapsAck:
            {
                // Caps length is checked only as a minimum, so bytes after offset 12 are ignored;
                // the other types require exact lengths.
                if (message.Length < CapsMessageBytes)
                {
                    return false;
                }

                var maxEdge = BinaryPrimitives.ReadUInt16LittleEndian(message[11..]);
                parsed = new RgbRefinementMessage(
                    messageType,
                    epoch,
                    revision,
                    0,
                    message[CommonHeaderBytes],
                    maxEdge,
                    0,
                    0,
                    0,
                    null,
                    ReadOnlyMemory<byte>.Empty);
                // Accepted only if the refinement flag bit is set and the peer's tile edge equals
                // ours exactly, so a peer reporting 64 is rejected.
                return (message[CommonHeaderBytes] & CapsFlagRefinementV1) != 0 &&
                       maxEdge == MaxTileEdge;
            }
            case TypeInvalidate:
            {
                if (message.Length != CommonHeaderBytes)
                {
                    return false;
                }

                parsed = new RgbRefinementMessage(
                    messageType,
                    epoch,
                    revision,
                    0,
                    0,
                    0,
                    0,
                    0,
                    0,
                    null,
                    ReadOnlyMemory<byte>.Empty);
                return true;
            }
            case TypeSnapshotBegin:
            {
                if (message.Length != SnapshotBeginBytes)
                {
                    return false;
                }

                parsed = new RgbRefinementMessage(
                    messageType,
                    epoch,
                    revision,
                    BinaryPrimitives.ReadUInt32LittleEndian(message[CommonHeaderBytes..]),
                    0,
                    0,
                    BinaryPrimitives.ReadUInt16LittleEndian(message[14..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(message[16..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(message[18..]),
                    null,
                    ReadOnlyMemory<byte>.Empty);
                // A width or height below 2 fails; the tile count is not compared with CountTiles
                // here.
                return parsed.SurfaceWidth >= 2 && parsed.SurfaceHeight >= 2;
            }
            case TypeSnapshotEnd:
            case TypeSnapshotCancel:
            {
                if (message.Length != SnapshotEndBytes)
                {
                    return false;
                }

                parsed = new RgbRefinementMessage(
                    messageType,
                    epoch,
                    revision,
                    BinaryPrimitives.ReadUInt32LittleEndian(message[CommonHeaderBytes..]),
                    0,
                    0,
                    0,
                    0,
                    0,
                    null,
                    ReadOnlyMemory<byte>.Empty);
                return true;
            }
            case TypeTileChunk:
            {
                if (message.Length < TileChunkHeaderBytes)
                {
                    return false;
                }

                var chunk = new RgbTileChunkHeader
                {
                    ProtocolVersion = protocolVersion,
                    MessageType = messageType,
                    Epoch = epoch,
                    Revision = revision,
                    SnapshotId = BinaryPrimitives.ReadUInt32LittleEndian(message[CommonHeaderBytes..]),
                    TileId = BinaryPrimitives.ReadUInt16LittleEndian(message[14..]),
                    X = BinaryPrimitives.ReadUInt16LittleEndian(message[16..]),
                    Y = BinaryPrimitives.ReadUInt16LittleEndian(message[18..]),
                    Width = BinaryPrimitives.ReadUInt16LittleEndian(message[20..]),
                    Height = BinaryPrimitives.ReadUInt16LittleEndian(message[22..]),
                    PixelFormat = message[24],
                    RowStride = BinaryPrimitives.ReadUInt16LittleEndian(message[25..]),
                    Compression = message[27],
                    UncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(message[28..]),
                    CompressedTotalSize = BinaryPrimitives.ReadUInt32LittleEndian(message[32..]),
                    ChunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(message[36..]),
                    ChunkCount = BinaryPrimitives.ReadUInt16LittleEndian(message[38..]),
                    ChunkPayloadSize = BinaryPrimitives.ReadUInt16LittleEndian(message[40..]),
                    Crc32 = BinaryPrimitives.ReadUInt32LittleEndian(message[42..]),
                };

                // Validation runs before the payload is touched, so the slice below stays within
                // the message.
                if (!IsValidTileChunkHeader(chunk, message.Length))
                {
                    return false;
                }

                var payloadLength = (int)chunk.ChunkPayloadSize;
                if (message.Length != TileChunkHeaderBytes + payloadLength)
                {
                    return false;
                }

                // The payload is copied into a new array, so the parsed message does not point
                // into the caller's buffer, which may be reused.
                var payload = message.Slice(TileChunkHeaderBytes, payloadLength).ToArray();
                parsed = new RgbRefinementMessage(
                    messageType,
                    epoch,
                    revision,
                    chunk.SnapshotId,
                    0,
                    0,
                    0,
                    0,
                    0,
                    chunk,
                    payload);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Receiver-side check of a tile chunk header against the real message length. Beyond the
    /// writer's checks, it requires raw or zstd compression, a row stride of at least Width * 4,
    /// and an uncompressed size from 1 to 65536 equal to RowStride * Height. It also requires a
    /// compressed total from 1 byte to 8 MiB. Example: a 100x50 tile at stride 400 must declare
    /// 20000 bytes, and a 128x128 tile at stride 512 hits 65536 exactly.
    /// </summary>
    public static bool IsValidTileChunkHeader(in RgbTileChunkHeader header, int messageLength)
    {
        if (header.ProtocolVersion != ProtocolVersion ||
            header.MessageType != TypeTileChunk ||
            header.PixelFormat != PixelFormatBgra8 ||
            (header.Compression != CompressionRaw &&
             header.Compression != CompressionZstd) ||
            header.Width == 0 || header.Height == 0 ||
            header.Width > MaxTileEdge || header.Height > MaxTileEdge ||
            header.ChunkCount == 0 ||
            header.ChunkIndex >= header.ChunkCount ||
            header.ChunkPayloadSize > MaxTileChunkPayloadBytes ||
            header.RowStride < header.Width * 4 ||
            header.UncompressedSize == 0 || header.UncompressedSize > 65536u ||
            header.CompressedTotalSize == 0 || header.CompressedTotalSize > MaxAssemblyBytes)
        {
            return false;
        }

        // Computed in uint, where RowStride (at most 65535) times Height (at most 128) is 8388480
        // and cannot overflow.
        var expectedUncompressed = (uint)header.RowStride * header.Height;
        if (header.UncompressedSize != expectedUncompressed)
        {
            return false;
        }

        // The message must be exactly header plus declared payload, with no trailing or missing
        // bytes.
        if (messageLength != TileChunkHeaderBytes + header.ChunkPayloadSize)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// dest must be at least CommonHeaderBytes long; every TryWrite method checks this before
    /// calling.
    /// </summary>
    private static void WriteCommonHeader(Span<byte> dest, byte type, uint epoch, uint revision)
    {
        dest[0] = ProtocolVersion;
        dest[1] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(dest[2..], epoch);
        BinaryPrimitives.WriteUInt32LittleEndian(dest[6..], revision);
    }
}

/// <summary>Parsed RGB-v1 message (sender-side build or receiver parse).</summary>
public readonly record struct RgbRefinementMessage(
    byte Type,
    uint Epoch,
    uint Revision,
    uint SnapshotId,
    byte CapsFlags,
    ushort MaxTileEdge,
    ushort SurfaceWidth,
    ushort SurfaceHeight,
    ushort TileCount,
    RgbTileChunkHeader? TileChunk,
    ReadOnlyMemory<byte> Payload);

/// <summary>Tile encode/decode and surface blit helpers.</summary>
public static class RgbTileCodec
{
    /// <summary>
    /// Level used by CompressTile; it trades speed for size and does not change the decoded bytes.
    /// </summary>
    public const int DefaultZstdLevel = 1;

    /// <summary>
    /// Delegates to Crc32Ieee.Compute over the uncompressed tile bytes, not the compressed ones.
    /// </summary>
    public static uint ComputeCrc32(ReadOnlySpan<byte> uncompressedBgra) =>
        Crc32Ieee.Compute(uncompressedBgra);

    /// <summary>
    /// Ceiling division per axis: a 300x200 surface with 128-pixel tiles gives (300+127)/128 = 3
    /// columns and (200+127)/128 = 2 rows, so 6 tiles. Non-positive input gives 0, and an
    /// overflowing product throws OverflowException.
    /// </summary>
    public static int CountTiles(int width, int height, int tileEdge = RgbRefinementWire.MaxTileEdge)
    {
        if (width < 1 || height < 1 || tileEdge < 1)
        {
            return 0;
        }

        var cols = (width + tileEdge - 1) / tileEdge;
        var rows = (height + tileEdge - 1) / tileEdge;
        return checked(cols * rows);
    }

    /// <summary>
    /// Copies one tile from a tightly packed BGRA surface (stride surfaceWidth * 4) into a new
    /// array whose rows are packed at w * 4 bytes. Tile ids run row-major. Example with 300x200 and
    /// edge 128: tile 4 is column 1, row 1, so x = 128, y = 128, w = min(128, 172) = 128 and h =
    /// min(128, 72) = 72, giving 36864 bytes.
    /// </summary>
    public static bool TryExtractTile(
        ReadOnlySpan<byte> surfaceBgra,
        int surfaceWidth,
        int surfaceHeight,
        int tileEdge,
        int tileId,
        out int x,
        out int y,
        out int w,
        out int h,
        out byte[] tileBgra)
    {
        x = y = w = h = 0;
        tileBgra = Array.Empty<byte>();
        if (surfaceWidth < 1 || surfaceHeight < 1 || tileEdge < 1 || tileId < 0)
        {
            return false;
        }

        var cols = (surfaceWidth + tileEdge - 1) / tileEdge;
        var rows = (surfaceHeight + tileEdge - 1) / tileEdge;
        var total = cols * rows;
        if (tileId >= total)
        {
            return false;
        }

        var col = tileId % cols;
        var row = tileId / cols;
        x = col * tileEdge;
        y = row * tileEdge;
        // Edge tiles are clipped to the surface, so right and bottom tiles can be narrower or
        // shorter than tileEdge.
        w = Math.Min(tileEdge, surfaceWidth - x);
        h = Math.Min(tileEdge, surfaceHeight - y);
        if (w < 1 || h < 1)
        {
            return false;
        }

        var srcStride = surfaceWidth * 4;
        var tileRowBytes = w * 4;
        // The whole surface must be present; a short buffer returns false instead of slicing out
        // of range, and an overflowing size throws.
        var requiredSurfaceBytes = checked(srcStride * surfaceHeight);
        if (surfaceBgra.Length < requiredSurfaceBytes)
        {
            return false;
        }

        tileBgra = new byte[checked(tileRowBytes * h)];
        for (var rowInTile = 0; rowInTile < h; rowInTile++)
        {
            var srcOffset = (y + rowInTile) * srcStride + x * 4;
            surfaceBgra.Slice(srcOffset, tileRowBytes).CopyTo(tileBgra.AsSpan(rowInTile * tileRowBytes, tileRowBytes));
        }

        return true;
    }

    /// <summary>
    /// Returns the compression byte for the chunk header together with the bytes to send. Zstd
    /// output is used only when it is non-empty and strictly smaller than the input; otherwise a
    /// copy of the raw bytes is returned, so the result is never larger than the input. Empty input
    /// gives an empty array marked raw.
    /// </summary>
    public static byte CompressTile(ReadOnlySpan<byte> uncompressed, out byte[] encoded)
    {
        if (uncompressed.IsEmpty)
        {
            encoded = Array.Empty<byte>();
            return RgbRefinementWire.CompressionRaw;
        }

        using var compressor = new ZstdSharp.Compressor(DefaultZstdLevel);
        var compressed = compressor.Wrap(uncompressed).ToArray();
        if (compressed.Length > 0 && compressed.Length < uncompressed.Length)
        {
            encoded = compressed;
            return RgbRefinementWire.CompressionZstd;
        }

        encoded = uncompressed.ToArray();
        return RgbRefinementWire.CompressionRaw;
    }

    /// <summary>Viewer-side: validate compressed path before decoding tile bytes.</summary>
    public static bool TryDecompressTile(
        byte compression,
        ReadOnlySpan<byte> encoded,
        uint expectedUncompressedSize,
        out byte[] uncompressed)
    {
        uncompressed = Array.Empty<byte>();
        // Same 1 to 65536 range that IsValidTileChunkHeader enforces for UncompressedSize, checked
        // before any allocation.
        if (expectedUncompressedSize == 0 || expectedUncompressedSize > 65536u)
        {
            return false;
        }

        try
        {
            if (compression == RgbRefinementWire.CompressionRaw)
            {
                // Raw tiles must be exactly the expected size; neither padding nor truncation is
                // accepted.
                if (encoded.Length != (int)expectedUncompressedSize)
                {
                    return false;
                }

                uncompressed = encoded.ToArray();
                return true;
            }

            if (compression != RgbRefinementWire.CompressionZstd)
            {
                return false;
            }

            using var decompressor = new ZstdSharp.Decompressor();
            // The expected size is passed to Unwrap as the bound, and the result must match it
            // exactly, so a frame that decodes to fewer bytes is rejected too.
            var decoded = decompressor.Unwrap(encoded, (int)expectedUncompressedSize).ToArray();
            if (decoded.Length != (int)expectedUncompressedSize)
            {
                return false;
            }

            uncompressed = decoded;
            return true;
        }
        catch
        {
            // Any exception, such as one from malformed zstd data, becomes false with an empty
            // output.
            uncompressed = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>Splits assembled compressed bytes into chunk payloads.</summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> SplitChunks(ReadOnlySpan<byte> encoded)
    {
        // Cuts the encoded tile into consecutive pieces of at most 16338 bytes, in order, each
        // copied to its own array; for example, 40000 bytes become 16338, 16338 and 7324. Empty
        // input gives an empty list.
        var maxPayload = RgbRefinementWire.MaxTileChunkPayloadBytes;
        if (encoded.IsEmpty || maxPayload < 1)
        {
            return Array.Empty<ReadOnlyMemory<byte>>();
        }

        var chunks = new List<ReadOnlyMemory<byte>>();
        var offset = 0;
        while (offset < encoded.Length)
        {
            var take = Math.Min(maxPayload, encoded.Length - offset);
            chunks.Add(encoded.Slice(offset, take).ToArray());
            offset += take;
        }

        return chunks;
    }

    /// <summary>
    /// Inverse of TryExtractTile: copies w * 4 bytes per row from the tile, whose rows lie
    /// tileRowStride apart, into a tightly packed surface at (x, y). Any invalid argument makes it
    /// return with nothing written, so callers get no error signal.
    /// </summary>
    public static void BlitTile(
        Span<byte> destSurface,
        int surfaceWidth,
        int surfaceHeight,
        int x,
        int y,
        int w,
        int h,
        ReadOnlySpan<byte> tileBgra,
        int tileRowStride)
    {
        if (w < 1 || h < 1 || surfaceWidth < 1 || surfaceHeight < 1)
        {
            return;
        }

        // The tile must lie fully inside the surface; a partly outside tile is skipped, not
        // clipped.
        if (x < 0 || y < 0 || x + w > surfaceWidth || y + h > surfaceHeight)
        {
            return;
        }

        var destStride = surfaceWidth * 4;
        var tileRowBytes = w * 4;
        // The last row needs only w * 4 bytes, not a full stride; for example, w = 100, h = 50 and
        // stride 512 need 512 * 49 + 400 = 25488 bytes.
        if (tileRowStride < tileRowBytes || tileBgra.Length < tileRowStride * (h - 1) + tileRowBytes)
        {
            return;
        }

        if (destSurface.Length < destStride * surfaceHeight)
        {
            return;
        }

        for (var rowInTile = 0; rowInTile < h; rowInTile++)
        {
            tileBgra.Slice(rowInTile * tileRowStride, tileRowBytes)
                .CopyTo(destSurface.Slice((y + rowInTile) * destStride + x * 4, tileRowBytes));
        }
    }
}
