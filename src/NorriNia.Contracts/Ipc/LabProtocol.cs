/*
 * Declares the video codec preference and the header fields of an RGB tile chunk for the lab
 * protocol.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>Video-Codec-Praeferenz.</summary>
public enum LabVideoCodecKind
{
    /// <summary>
    /// The members are implicitly 0 to 3 in declaration order, so inserting or reordering members
    /// changes any numeric encoding.
    /// </summary>
    Vp9,

    H264,

    Auto,

    Mjpeg,
}

/// <summary>Kopf eines RGB-Kachel-Chunks.</summary>
public struct RgbTileChunkHeader
{
    public byte ProtocolVersion;
    public byte MessageType;
    public uint Epoch;
    public uint Revision;
    public uint SnapshotId;
    public ushort TileId;
    public ushort X;
    public ushort Y;
    public ushort Width;
    public ushort Height;
    public byte PixelFormat;
    public ushort RowStride;
    public byte Compression;
    public uint UncompressedSize;
    public uint CompressedTotalSize;
    public ushort ChunkIndex;
    public ushort ChunkCount;
    public ushort ChunkPayloadSize;
    public uint Crc32;
}
