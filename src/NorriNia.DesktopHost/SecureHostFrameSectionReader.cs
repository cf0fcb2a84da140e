using System.IO.MemoryMappedFiles;
using NorriNia.Core.Consent;

namespace NorriNia.DesktopHost;

/// <summary>
/// DesktopHost side of the SecureHost frame section (<see cref="SecureHostFrameSection"/>): opens the
/// service's named section read-only and copies one published slot out under the seqlock the
/// SecureHost's writer keeps (odd sequence = write in progress).
/// </summary>
internal sealed class SecureHostFrameSectionReader : IDisposable
{
    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;

    private SecureHostFrameSectionReader(MemoryMappedFile mmf, MemoryMappedViewAccessor view, int slotBytes)
    {
        _mmf = mmf;
        _view = view;
        SlotBytes = slotBytes;
    }

    public int SlotBytes { get; }

    /// <summary>Opens the existing section; the service creates it, never this side.</summary>
    public static SecureHostFrameSectionReader Open(string sectionName, int slotBytes)
    {
        var capacity = SecureHostFrameSection.SectionCapacityBytes(slotBytes);
        var mmf = MemoryMappedFile.OpenExisting(sectionName, MemoryMappedFileRights.Read);
        try
        {
            var view = mmf.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.Read);
            return new SecureHostFrameSectionReader(mmf, view, slotBytes);
        }
        catch
        {
            mmf.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the frame published as <paramref name="publishedSeq"/> in <paramref name="slot"/> into
    /// tightly packed BGRA. False when the slot holds another frame or stays torn after
    /// <see cref="SecureHostFrameSection.SeqlockReadRetries"/> tries.
    /// </summary>
    public bool TryReadSlot(int slot, long publishedSeq, int width, int height, int stride, out byte[] bgra)
    {
        bgra = Array.Empty<byte>();
        var headerOffset = SecureHostFrameSection.SlotHeaderOffset(slot, SlotBytes);
        var pixelOffset = SecureHostFrameSection.SlotPixelOffset(slot, SlotBytes);
        var row = width * SecureHostFrameSection.BytesPerPixel;
        var frame = new byte[row * height];
        for (var attempt = 0; attempt < SecureHostFrameSection.SeqlockReadRetries; attempt++)
        {
            _view.Read(headerOffset, out SecureHostSlotHeader before);
            if ((before.Sequence & 1L) != 0
                || before.Magic != SecureHostFrameSection.SlotMagic
                || before.PublishedSeq != publishedSeq
                || before.Width != width
                || before.Height != height
                || before.Stride != stride)
            {
                continue;
            }

            for (var y = 0; y < height; y++)
            {
                _view.ReadArray(pixelOffset + (long)y * stride, frame, y * row, row);
            }

            Thread.MemoryBarrier();
            // The copy counts only if no write began or ended while it ran.
            if (_view.ReadInt64(headerOffset) == before.Sequence)
            {
                bgra = frame;
                return true;
            }
        }

        return false;
    }

    public void Dispose()
    {
        _view.Dispose();
        _mmf.Dispose();
    }
}
