/*
 * Turns one surface snapshot into the ordered messages the controller sends: a begin message, then
 * each tile's compressed pixels split into chunks that each carry a full tile-chunk header, then
 * an end message. Tiles are taken in index order and their chunks in chunk order, so the list
 * follows the snapshot's layout. Any failure while writing or extracting returns an empty list
 * rather than a partial one, and the send loop treats that list as nothing to send.
 */
using NorriNia.Contracts.Ipc;

namespace NorriNia.DesktopHost.Rgb;

internal static class RgbSnapshotEncoder
{
    public static IReadOnlyList<byte[]> EncodeSnapshot(in RgbSurfaceSnapshot snapshot)
    {
        // The tile count must fit a ushort because the begin message and each TileId encode it as
        // one.
        var tileCount = RgbTileCodec.CountTiles(snapshot.Width, snapshot.Height, RgbRefinementWire.MaxTileEdge);
        if (tileCount <= 0 || tileCount > ushort.MaxValue)
        {
            return Array.Empty<byte[]>();
        }

        // The capacity assumes about two chunks per tile plus the begin and end messages; more
        // chunks just grow the list.
        var output = new List<byte[]>(tileCount * 2 + 2);
        Span<byte> begin = stackalloc byte[RgbRefinementWire.SnapshotBeginBytes];
        if (!RgbRefinementWire.TryWriteSnapshotBegin(
                begin,
                snapshot.Epoch,
                snapshot.Revision,
                snapshot.SnapshotId,
                (ushort)snapshot.Width,
                (ushort)snapshot.Height,
                (ushort)tileCount,
                out _))
        {
            return Array.Empty<byte[]>();
        }
        output.Add(begin.ToArray());

        for (var tileIndex = 0; tileIndex < tileCount; tileIndex++)
        {
            if (!RgbTileCodec.TryExtractTile(
                    snapshot.Bgra,
                    snapshot.Width,
                    snapshot.Height,
                    RgbRefinementWire.MaxTileEdge,
                    tileIndex,
                    out var x,
                    out var y,
                    out var tw,
                    out var th,
                    out var uncompressed))
            {
                return Array.Empty<byte[]>();
            }

            // The CRC covers the uncompressed tile bytes, not the compressed chunks.
            var crc = RgbTileCodec.ComputeCrc32(uncompressed);
            var compression = RgbTileCodec.CompressTile(uncompressed, out var compressed);
            // Every chunk repeats the tile-level fields (position, sizes, compression, CRC, chunk
            // count) and adds its own ChunkIndex and payload size.
            var chunks = RgbTileCodec.SplitChunks(compressed);
            if (chunks.Count == 0 || chunks.Count > ushort.MaxValue)
            {
                return Array.Empty<byte[]>();
            }

            for (var ci = 0; ci < chunks.Count; ci++)
            {
                var chunk = chunks[ci];
                // The checked casts throw OverflowException, which the controller's send loop
                // catches and logs; for example a 256-pixel-wide tile gives a RowStride of 256 × 4
                // = 1024 bytes.
                var header = new RgbTileChunkHeader
                {
                    ProtocolVersion = RgbRefinementWire.ProtocolVersion,
                    MessageType = RgbRefinementWire.TypeTileChunk,
                    Epoch = snapshot.Epoch,
                    Revision = snapshot.Revision,
                    SnapshotId = snapshot.SnapshotId,
                    TileId = (ushort)tileIndex,
                    X = (ushort)x,
                    Y = (ushort)y,
                    Width = (ushort)tw,
                    Height = (ushort)th,
                    PixelFormat = RgbRefinementWire.PixelFormatBgra8,
                    RowStride = checked((ushort)(tw * 4)),
                    Compression = compression,
                    UncompressedSize = checked((uint)uncompressed.Length),
                    CompressedTotalSize = checked((uint)compressed.Length),
                    ChunkIndex = (ushort)ci,
                    ChunkCount = (ushort)chunks.Count,
                    ChunkPayloadSize = checked((ushort)chunk.Length),
                    Crc32 = crc
                };

                // Each message is the fixed-size header followed directly by the chunk payload.
                var wire = new byte[RgbRefinementWire.TileChunkHeaderBytes + chunk.Length];
                if (!RgbRefinementWire.TryWriteTileChunkHeader(wire, in header, out _))
                {
                    return Array.Empty<byte[]>();
                }

                chunk.Span.CopyTo(wire.AsSpan(RgbRefinementWire.TileChunkHeaderBytes));
                output.Add(wire);
            }
        }

        // The end message repeats the snapshot id so it can be matched to the begin message.
        Span<byte> end = stackalloc byte[RgbRefinementWire.SnapshotEndBytes];
        if (!RgbRefinementWire.TryWriteSnapshotEnd(
                end,
                snapshot.Epoch,
                snapshot.Revision,
                snapshot.SnapshotId,
                out _))
        {
            return Array.Empty<byte[]>();
        }
        output.Add(end.ToArray());
        return output;
    }
}
