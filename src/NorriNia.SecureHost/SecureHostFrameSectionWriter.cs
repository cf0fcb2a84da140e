/*
 * Opens a named memory-mapped section created elsewhere and writes captured BGRA frames into one
 * of its two slots, each slot header carrying a sequence counter. TryWriteSlot validates the
 * frame, makes the sequence odd, copies the pixels, zeroes any leftover tail, fills the header,
 * then makes the sequence even again, so an odd value marks a write in progress. Offsets,
 * capacity, limits and header stamps all come from SecureHostFrameSection. Wipe and Dispose zero
 * the whole view before it is released.
 */
using System.Runtime.CompilerServices;
using System.IO.MemoryMappedFiles;
using NorriNia.Core.Consent;
#pragma warning disable CA1416 // Section IPC (named MMF) is Windows-only secure-host path
namespace NorriNia.SecureHost;

/// <summary>
/// SecureHost side of the named frame section (opens Agent MMF, writes BGRA slots).
/// </summary>
internal sealed class SecureHostFrameSectionWriter : IDisposable
{
    private const int MaxSlotBytes = SecureHostFrameSection.MaxSlotBytes;
    private const int SlotMagic = SecureHostFrameSection.SlotMagic;
    private const int SlotLayoutVersion = SecureHostFrameSection.LayoutVersion;

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private readonly int _slotBytes;
    private readonly long _capacity;
    private bool _disposed;

    /// <summary>
    /// Byte count of the last frame this instance wrote to each slot, used to zero a leftover tail
    /// when a smaller frame follows; it starts at zero when the section is opened.
    /// </summary>
    private readonly int[] _slotHighWater = new int[2];

    private SecureHostFrameSectionWriter(
        MemoryMappedFile mmf,
        MemoryMappedViewAccessor view,
        int slotBytes,
        long capacity)
    {
        _mmf = mmf;
        _view = view;
        _slotBytes = slotBytes;
        _capacity = capacity;
    }

    public int SlotBytes => _slotBytes;

    /// <summary>Open existing OS-unique MMF from Agent; null if missing or malformed geometry.</summary>
    public static SecureHostFrameSectionWriter? TryOpen(string sectionName, int slotBytes)
    {
        if (string.IsNullOrWhiteSpace(sectionName) || slotBytes <= 0 || slotBytes > MaxSlotBytes)
        {
            return null;
        }
        long capacity;
        try
        {
            capacity = SecureHostFrameSection.SectionCapacityBytes(slotBytes);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A slot size that SectionCapacityBytes rejects counts as malformed geometry, the same
            // as a bad argument.
            return null;
        }
        MemoryMappedFile? mmf = null;
        try
        {
            // OpenExisting only opens a section made elsewhere; a missing name, denied access or a
            // failure to map capacity bytes from offset zero lands in the catch below.
            mmf = MemoryMappedFile.OpenExisting(sectionName, MemoryMappedFileRights.ReadWrite);
            var view = mmf.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.ReadWrite);
            return new SecureHostFrameSectionWriter(mmf, view, slotBytes, capacity);
        }
        catch
        {
            mmf?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Writes one BGRA frame: seqlock begin, pixels, slot meta, end (odd/even discipline on begin/end).
    /// </summary>
    public bool TryWriteSlot(int slot, byte[] bgra, int width, int height, int stride, long publishedSeq)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (slot is not 0 and not 1)
        {
            return false;
        }
        if (bgra is null || bgra.Length == 0 || bgra.Length > _slotBytes)
        {
            return false;
        }
        // Zero is the PublishedSeq that stuck-slot recovery writes to invalidate a header, so a
        // real frame must carry a positive value; the shared validator is also given the slot size
        // to vet width, height and stride.
        if (publishedSeq <= 0 || !SecureHostFrameSection.TryValidateCaptureMeta(
                _slotBytes,
                slot,
                width,
                height,
                stride,
                SecureHostFrameSection.FormatBgra32,
                out _))
        {
            return false;
        }
        int byteCount;
        try
        {
            // For a 1920-pixel-wide frame with stride 7680 and height 1080, byteCount is
            // 8,294,400; an overflow rejects the frame instead of wrapping.
            byteCount = checked(stride * height);
        }
        catch (OverflowException)
        {
            return false;
        }
        if (byteCount <= 0 || byteCount > _slotBytes || byteCount > bgra.Length)
        {
            return false;
        }
        // This is computed before the sequence goes odd, so a failure here leaves the slot
        // untouched.
        var pixelOffset = SecureHostFrameSection.SlotPixelOffset(slot, _slotBytes);
        // False means no pointer could be acquired or a stuck slot could not be recovered; nothing
        // has been written yet.
        if (!TryBeginWrite(slot))
        {
            return false;
        }
        try
        {
            _view.WriteArray(pixelOffset, bgra, 0, byteCount);
            // Zero stale bytes from a previous larger frame (conservative disclosure hygiene).
            var prevCount = _slotHighWater[slot];
            // Example: a 2,073,600-byte frame that follows an 8,294,400-byte frame zeroes the
            // 6,220,800 bytes after the new pixels.
            if (byteCount < prevCount)
            {
                ZeroRange(pixelOffset + byteCount, prevCount - byteCount);
            }
            _slotHighWater[slot] = byteCount;
            // Header fields follow the pixels and come before the closing increment, so the even
            // sequence covers both.
            WriteSlotMeta(slot, width, height, stride, byteCount, publishedSeq);
        }
        catch
        {
            // Leave seqlock odd on failure.
            return false;
        }
        return TryEndWrite(slot);
    }

    /// <summary>Zero both slots + geometry meta (best-effort hygiene before Dispose).</summary>
    public void Wipe()
    {
        if (_disposed)
        {
            return;
        }
        // Zeroes every byte of the view directly, outside the sequence steps; the checked cast
        // throws if capacity exceeds int.MaxValue, and Dispose swallows that.
        ZeroRange(0, checked((int)_capacity));
        _slotHighWater[0] = 0;
        _slotHighWater[1] = 0;
        try
        {
            _view.Flush();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Makes the slot's sequence odd to mark a write in progress: an even value is incremented and
    /// an odd one is handed to recovery.
    /// </summary>
    private unsafe bool TryBeginWrite(int slot)
    {
        byte* ptr = null;
        var handle = _view.SafeMemoryMappedViewHandle;
        try
        {
            handle.AcquirePointer(ref ptr);
            if (ptr == null)
            {
                return false;
            }
            var header = (SecureHostSlotHeader*)(ptr + _view.PointerOffset + SecureHostFrameSection.SlotHeaderOffset(slot, _slotBytes));
            var cur = Interlocked.Read(in header->Sequence);
            // An odd value means an earlier write never reached TryEndWrite, for example when
            // TryWriteSlot caught an exception.
            if ((cur & 1L) != 0)
            {
                return TryRecoverStuckOddBegin(header, cur);
            }
            // Example: 4 becomes 5. The returned value is checked because the counter lives in
            // shared memory and can change between the read and the increment.
            var begun = Interlocked.Increment(ref header->Sequence);
            return (begun & 1L) != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (ptr != null)
            {
                handle.ReleasePointer();
            }
        }
    }

    internal bool TryBeginWriteForTests(int slot) => TryBeginWrite(slot);

    internal bool TryEndWriteForTests(int slot) => TryEndWrite(slot);

    // Invalidates Magic and PublishedSeq so a reader cannot pair a valid stamp with old meta,
    // then moves the stuck odd sequence forward by two (stays odd for this writer).
    private static unsafe bool TryRecoverStuckOddBegin(SecureHostSlotHeader* header, long oddSequence)
    {
        // These writes happen before any change to the sequence, and the barrier keeps them ahead
        // of the compare-exchange.
        Volatile.Write(ref header->PublishedSeq, 0L);
        Volatile.Write(ref header->Magic, 0);
        Thread.MemoryBarrier();
        var obs = oddSequence;
        // Bounded CAS contention only.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            // obs is odd on the first pass and turns even only after a failed compare-exchange
            // observes an even value.
            if ((obs & 1L) == 0)
            {
                // Already even (Agent raced).
                return (Interlocked.Increment(ref header->Sequence) & 1L) != 0;
            }
            Volatile.Write(ref header->PublishedSeq, 0L);
            Volatile.Write(ref header->Magic, 0);
            Thread.MemoryBarrier();
            // Example: a stuck 7 becomes 9, still odd, and TryEndWrite later makes it 10; adding 2
            // never changes parity, even when unchecked arithmetic wraps.
            var before = Interlocked.CompareExchange(ref header->Sequence, unchecked(obs + 2), obs);
            if (before == obs)
            {
                return true;
            }
            obs = before;
        }
        return false;
    }

    /// <summary>
    /// Closes a write by moving the slot's sequence from odd to even; it returns true only when the
    /// incremented value is even, so 5 becomes 6 and succeeds.
    /// </summary>
    private unsafe bool TryEndWrite(int slot)
    {
        byte* ptr = null;
        var handle = _view.SafeMemoryMappedViewHandle;
        try
        {
            handle.AcquirePointer(ref ptr);
            if (ptr == null)
            {
                return false;
            }
            var header = (SecureHostSlotHeader*)(ptr + _view.PointerOffset + SecureHostFrameSection.SlotHeaderOffset(slot, _slotBytes));
            // Full barrier so the pixel and header stores are ordered before the sequence turns
            // even.
            Thread.MemoryBarrier();
            var ended = Interlocked.Increment(ref header->Sequence);
            return (ended & 1L) == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (ptr != null)
            {
                handle.ReleasePointer();
            }
        }
    }

    /// <summary>
    /// Fills the slot header with the geometry and stamps; a null pointer throws, which
    /// TryWriteSlot turns into false with the sequence left odd.
    /// </summary>
    private unsafe void WriteSlotMeta(int slot, int width, int height, int stride, int byteCount, long publishedSeq)
    {
        byte* ptr = null;
        var handle = _view.SafeMemoryMappedViewHandle;
        try
        {
            handle.AcquirePointer(ref ptr);
            if (ptr == null)
            {
                throw new InvalidOperationException("AcquirePointer failed.");
            }
            var header = (SecureHostSlotHeader*)(ptr + _view.PointerOffset + SecureHostFrameSection.SlotHeaderOffset(slot, _slotBytes));
            header->Width = width;
            header->Height = height;
            header->Stride = stride;
            header->ByteCount = byteCount;
            header->PublishedSeq = publishedSeq;
            header->Magic = SlotMagic;
            header->LayoutVersion = SlotLayoutVersion;
            Thread.MemoryBarrier();
        }
        finally
        {
            if (ptr != null)
            {
                handle.ReleasePointer();
            }
        }
    }

    /// <summary>Bounded-memory range zero (avoid 7MB+ stackalloc on hot Wipe path).</summary>
    private void ZeroRange(long offset, int byteCount)
    {
        if (byteCount <= 0)
        {
            return;
        }
        // One zero buffer of at most 64 KiB is reused: 150,000 bytes are written as 65,536, 65,536
        // and 18,928.
        const int ChunkBytes = 64 * 1024;
        var chunk = new byte[Math.Min(byteCount, ChunkBytes)];
        var written = 0;
        while (written < byteCount)
        {
            var n = Math.Min(chunk.Length, byteCount - written);
            _view.WriteArray(offset + written, chunk, 0, n);
            written += n;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            // Each step is guarded separately so a failure in one still lets the rest be released.
            // Wipe runs before the flag is set, since it does nothing once disposed.
            Wipe();
        }
        catch
        {
        }
        // Set before the inner disposes so a failing Wipe or inner dispose never runs twice.
        _disposed = true;
        try
        {
            _view.Dispose();
        }
        catch
        {
        }
        try
        {
            _mmf.Dispose();
        }
        catch
        {
        }
    }
}
#pragma warning restore CA1416
