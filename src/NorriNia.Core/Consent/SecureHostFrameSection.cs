/*
 * Describes the shared-memory section that carries BGRA32 frames: a per-session name and two
 * slots, each a 64-byte SecureHostSlotHeader followed by an 8-byte-aligned pixel area, with caps
 * derived from a 3840×2400 frame. TryComputeFrameSize and TryComputeSlotBytes turn a native
 * capture size into width, height, stride and slot size. SectionCapacityBytes and the offset
 * methods place both slots from that size, and TryValidateCaptureMeta checks received metadata
 * against it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NorriNia.Core.Consent;

/// <summary>
/// Shared-memory section layout for secure-desktop BGRA32 frame delivery (two slots).
/// </summary>
public static class SecureHostFrameSection
{
    /// <summary>
    /// The Global\ prefix puts the name in the Windows global kernel-object namespace;
    /// NameForSession appends the session GUID as 32 hex digits without hyphens.
    /// </summary>
    public const string NamePrefix = @"Global\NorriNia.SecureHost.Frame.";
    public const int MaxWidth = 3840;
    public const int TargetFps = 12;
    public const int BytesPerPixel = 4;
    public const string FormatBgra32 = "bgra32";
    public const int SlotHeaderBytes = 64;
    public const int LayoutVersion = 1;
    public const int SlotMagic = 0x31464853; // 'SHF1'
    /// <summary>3840 * 2400 * 4 (4K 16:10-max).</summary>
    public const int MaxSlotBytes = 36_864_000;
    public const int MaxHeight = 2400;
    public const int SlotPayloadAlignBytes = 8;
    /// <summary>
    /// 2 × (36,864,000 + 64) = 73,728,128, which is what SectionCapacityBytes returns for the
    /// largest slot.
    /// </summary>
    public const long MaxSectionBytes = 73_728_128L; // 2 * (MaxSlotBytes + SlotHeaderBytes)
    public const int SeqlockReadRetries = 3;

    public static string NameForSession(Guid sessionId) =>
        NamePrefix + sessionId.ToString("N");

    public static bool IsValidSectionName(string? name, Guid sessionId) =>
        !string.IsNullOrWhiteSpace(name) &&
        string.Equals(name, NameForSession(sessionId), StringComparison.Ordinal);

    /// <summary>8-byte aligned per-slot payload region (MaxSlotBytes cap).</summary>
    public static int AlignedSlotPayloadBytes(int slotBytes)
    {
        if (slotBytes <= 0 || slotBytes > MaxSlotBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(slotBytes));
        }

        // Rounds up to a multiple of 8: for example, 1001 becomes 1008 and 1008 stays 1008.
        var aligned = (slotBytes + SlotPayloadAlignBytes - 1) & ~(SlotPayloadAlignBytes - 1);
        if (aligned > MaxSlotBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(slotBytes), "Aligned payload exceeds MaxSlotBytes.");
        }

        return aligned;
    }

    /// <summary>
    /// Scales native logical width down (ratio preserved) so width ≤ <see cref="MaxWidth"/> for
    /// streaming/encode. Does not enlarge small captures.
    /// </summary>
    public static bool TryComputeFrameSize(int nativeWidth, int nativeHeight, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (nativeWidth < 1 || nativeHeight < 1)
        {
            return false;
        }

        var w = nativeWidth;
        var h = nativeHeight;
        if (w > MaxWidth)
        {
            w = MaxWidth;
            // Example: 5120×2880 becomes 3840×round(2880·3840/5120) = 3840×2160; captures 3840
            // wide or less pass through unchanged.
            h = Math.Max(2, (int)Math.Round(nativeHeight * (double)MaxWidth / nativeWidth));
        }

        if (w < 2 || h < 2)
        {
            return false;
        }

        width = w;
        height = h;
        return true;
    }

    public static bool TryComputeSlotBytes(
        int nativeWidth,
        int nativeHeight,
        out int width,
        out int height,
        out int stride,
        out int slotBytes)
    {
        width = 0;
        height = 0;
        stride = 0;
        slotBytes = 0;
        if (!TryComputeFrameSize(nativeWidth, nativeHeight, out width, out height))
        {
            return false;
        }

        stride = checked(width * BytesPerPixel);
        var required = checked(stride * height);
        // Width is capped but height is not, so a tall capture can fail here. 3840×2160 gives
        // stride 15360 and 33,177,600 bytes, while 3840×3000 needs 46,080,000 and returns false
        // with the outputs zeroed. A product too large for int throws OverflowException.
        if (required <= 0 || required > MaxSlotBytes)
        {
            width = 0;
            height = 0;
            stride = 0;
            return false;
        }

        slotBytes = required;
        return true;
    }

    public static long SectionCapacityBytes(int slotBytes)
    {
        return checked((AlignedSlotPayloadBytes(slotBytes) + SlotHeaderBytes) * 2L);
    }

    /// <summary>
    /// Slot 0's header is at 0 and slot 1's follows slot 0's header and aligned payload. With
    /// slotBytes 33,177,600, slot 1's header is at 33,177,664 and its pixels at 33,177,728.
    /// </summary>
    public static long SlotHeaderOffset(int slot, int slotBytes)
    {
        if (slot is not 0 and not 1)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }

        var aligned = AlignedSlotPayloadBytes(slotBytes);
        return checked((long)slot * (SlotHeaderBytes + aligned));
    }

    public static long SlotPixelOffset(int slot, int slotBytes)
    {
        return checked(SlotHeaderOffset(slot, slotBytes) + SlotHeaderBytes);
    }

    /// <summary>
    /// Consumer-side validation of agent capture-meta.
    /// </summary>
    public static bool TryValidateCaptureMeta(
        int slotBytes,
        int? slot,
        int? width,
        int? height,
        int? stride,
        string? format,
        out string rejectReason)
    {
        rejectReason = string.Empty;
        if (slotBytes <= 0 || slotBytes > MaxSlotBytes)
        {
            rejectReason = "invalid_slot_bytes";
            return false;
        }

        if (slot is null or < 0 or > 1)
        {
            rejectReason = "invalid_slot";
            return false;
        }

        // Checks run in a fixed order and the first failure sets rejectReason; the minimum stride
        // of 8 matches the smallest width of 2 at 4 bytes per pixel.
        if (width is null or < 2 || height is null or < 2 || stride is null or < 8)
        {
            rejectReason = "invalid_dimensions";
            return false;
        }

        var w = width.Value;
        var h = height.Value;
        var s = stride.Value;
        if (w > MaxWidth)
        {
            rejectReason = "width_over_cap";
            return false;
        }

        long area;
        try
        {
            area = checked((long)w * h);
        }
        catch (OverflowException)
        {
            rejectReason = "dimensions_overflow";
            return false;
        }

        // The cap is 3840×2400 = 9,216,000 pixels, so a narrower, taller frame passes as long as
        // its area fits.
        if (area > (long)MaxWidth * MaxHeight)
        {
            rejectReason = "area_over_cap";
            return false;
        }

        if (s < w * BytesPerPixel)
        {
            rejectReason = "stride_too_small";
            return false;
        }

        // Example: slotBytes 33,177,600 fits 3840×2160 at stride 15360 exactly, but stride 15368
        // needs 33,194,880 bytes and is rejected.
        if ((long)s * h > slotBytes)
        {
            rejectReason = "frame_exceeds_slot";
            return false;
        }

        // Ordinal comparison, so only the lowercase "bgra32" is accepted.
        if (!string.Equals(format, FormatBgra32, StringComparison.Ordinal))
        {
            rejectReason = "unsupported_format";
            return false;
        }

        return true;
    }
}

/// <summary>
/// Per-slot header at the start of each slot (little-endian, 64 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8, Size = SecureHostFrameSection.SlotHeaderBytes)]
public struct SecureHostSlotHeader
{
    /// <summary>
    /// Fields lie sequentially at offsets 0, 8, 12, 16, 20, 24, 32 and 36, filling 40 bytes; the
    /// fixed Size pads the struct to SlotHeaderBytes, so pixels start 64 bytes into each slot.
    /// </summary>
    public long Sequence;
    public int Width;
    public int Height;
    public int Stride;
    public int ByteCount;
    public long PublishedSeq;
    public int Magic;
    public int LayoutVersion;
}
