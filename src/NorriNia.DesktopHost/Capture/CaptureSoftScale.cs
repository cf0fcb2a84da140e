/*
 * Holds process-wide state for capture output size and pacing: a runtime maximum width limited to
 * LabQualityTiers widths, an adaptive fps cap, a counter bumped on quality changes, the last
 * emitted frame size and the last native size. Every field is read and written through Volatile or
 * Interlocked, not a lock. ComputeFrameSize scales a native size to the cap width, and
 * ComputeCodedFrameSize aligns a size for the encoder. ApplyQuality and ResetRuntimeMaxWidth clear
 * the emitted size, so TryGetLastEmittedFrameSize reports false until a frame is published
 * afterwards.
 */
namespace NorriNia.DesktopHost.Capture;

/// <summary>Mutable upper bound for output bitmap width. Default = absolute cap = full 4K.</summary>
internal static class CaptureSoftScale
{
    public const int AbsoluteMaxWidth = 3840;
    public const int MaxWidth = AbsoluteMaxWidth;

    private static int _runtimeMaxWidth = AbsoluteMaxWidth;
    private static int _qualityGeneration;
    private static int _lastEmittedWidth;
    private static int _lastEmittedHeight;
    private static int _adaptiveFpsCap;
    /// <summary>
    /// Width in the high 32 bits and height in the low 32 bits, so one atomic read gives a matching
    /// pair. Before the first record it reads as (0, 0).
    /// </summary>
    private static long _lastNativePacked;

    public static int EffectiveMaxWidth => Volatile.Read(ref _runtimeMaxWidth);

    /// Bumps on every confirmed quality ApplyQuality/ResetRuntimeMaxWidth.
    public static int QualityGeneration => Volatile.Read(ref _qualityGeneration);

    /// <summary>
    /// A width that matches no tier falls back to the Native tier.
    /// </summary>
    public static LabQualityTiers CurrentTier =>
        LabQualityTiers.FromMaxWidth(EffectiveMaxWidth) ?? LabQualityTiers.Native;

    public static int TargetFps
    {
        get
        {
            var baseline = CurrentTier.TargetFps;
            var cap = Volatile.Read(ref _adaptiveFpsCap);
            // A cap of 0 means no cap; otherwise the lower value wins, so a tier asking for 30
            // under a cap of 12 gives 12.
            return cap <= 0 ? baseline : Math.Min(baseline, cap);
        }
    }

    public static TimeSpan MinFrameInterval =>
        TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, TargetFps));

    public static void SetAdaptiveFpsCap(int fps) =>
        Volatile.Write(ref _adaptiveFpsCap, fps <= 0 ? 0 : Math.Clamp(fps, 1, 60));

    // Latest native desktop size, recorded by ComputeFrameSize(int, int).
    public static (int Width, int Height) LastNativeSize
    {
        get
        {
            var p = Interlocked.Read(ref _lastNativePacked);
            return ((int)(p >> 32), (int)(p & 0xFFFFFFFFL));
        }
    }

    public static bool ApplyQuality(int maxWidth)
    {
        // Only tier widths are accepted, and none above 3840.
        if (LabQualityTiers.FromMaxWidth(maxWidth) is null)
        {
            return false;
        }
        if (maxWidth > AbsoluteMaxWidth)
        {
            return false;
        }
        Volatile.Write(ref _runtimeMaxWidth, maxWidth);
        Interlocked.Increment(ref _qualityGeneration);
        // Qualification is measured against a render under the new tier — drop the previous render's size.
        Volatile.Write(ref _lastEmittedWidth, 0);
        Volatile.Write(ref _lastEmittedHeight, 0);
        return true;
    }

    // Same contract as ApplyQuality, returns success.
    public static bool TrySetRuntimeMaxWidth(int maxWidth)
    {
        return ApplyQuality(maxWidth);
    }

    public static void ResetRuntimeMaxWidth()
    {
        Volatile.Write(ref _runtimeMaxWidth, AbsoluteMaxWidth);
        // Unlike ApplyQuality, a reset also clears the adaptive fps cap.
        Volatile.Write(ref _adaptiveFpsCap, 0);
        Interlocked.Increment(ref _qualityGeneration);
        Volatile.Write(ref _lastEmittedWidth, 0);
        Volatile.Write(ref _lastEmittedHeight, 0);
    }

    /// <summary>Records the size of the frame that was actually emitted.</summary>
    public static void PublishLastEmittedFrameSize(int width, int height)
    {
        // Sizes below 2 are ignored, so the previous size is kept.
        if (width < 2 || height < 2)
        {
            return;
        }

        Volatile.Write(ref _lastEmittedWidth, width);
        Volatile.Write(ref _lastEmittedHeight, height);
    }

    public static bool TryGetLastEmittedFrameSize(out int width, out int height)
    {
        width = Volatile.Read(ref _lastEmittedWidth);
        height = Volatile.Read(ref _lastEmittedHeight);
        return width >= 2 && height >= 2;
    }

    /// Computes output size under the current cap. Records the native size but not the
    /// emitted size; the writer that emits a frame publishes that.
    public static (int Width, int Height) ComputeFrameSize(int nativeWidth, int nativeHeight)
    {
        if (nativeWidth >= 1 && nativeHeight >= 1)
        {
            Interlocked.Exchange(
                ref _lastNativePacked,
                ((long)nativeWidth << 32) | (uint)nativeHeight);
        }
        return ComputeFrameSize(nativeWidth, nativeHeight, EffectiveMaxWidth);
    }

    public static (int Width, int Height) ComputeFrameSize(
        int nativeWidth,
        int nativeHeight,
        int maxWidth)
    {
        if (nativeWidth < 1 || nativeHeight < 1 || maxWidth < 2)
        {
            return (0, 0);
        }

        var cap = Math.Min(maxWidth, AbsoluteMaxWidth);
        // Frames are never enlarged; a native width within the cap passes through unchanged.
        if (nativeWidth <= cap)
        {
            return (nativeWidth, nativeHeight);
        }

        var outW = cap;
        // The height keeps the aspect ratio: 2560x1440 under a cap of 1920 gives 1920x1080.
        var outH = Math.Max(2, (int)Math.Round((double)nativeHeight * cap / nativeWidth));
        if (outW < 2 || outH < 2)
        {
            return (0, 0);
        }

        return (outW, outH);
    }

    public static (int Width, int Height) ComputeCodedFrameSize(int visibleWidth, int visibleHeight)
    {
        if (visibleWidth < 2 || visibleHeight < 2)
        {
            return (0, 0);
        }

        // Round both dimensions up to 16-pixel alignment for the encoder.
        var codedWidth = (visibleWidth + 15) & ~15;
        // Example: 1366 rounds up to 1376, while 768 stays 768.
        var codedHeight = (visibleHeight + 15) & ~15;
        if (codedWidth < 16 || codedHeight < 16)
        {
            return (0, 0);
        }

        return (codedWidth, codedHeight);
    }
}
