/*
 * Reaches into a SIPSorceryMedia.FFmpeg video endpoint's private encoder fields by reflection to
 * change bitrate, VBV and keyframe settings on an encoder that may already be running. ApplyRates
 * validates the rates and scales them with ComputeX264Params to fit the fixed 1/30 time base. It
 * then writes x264 option strings under the encoder's lock for the next open. On an initialised
 * encoder it also writes the numbers straight into the native AVCodecContext; before open it goes
 * through SetBitrate instead. ResetForGeometryChange reads the stored rate fields back under that
 * lock and hands them to SetBitrate, while RequestKeyFrame forces a keyframe, checks the private
 * flag and can resubmit a sticky frame.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Applies rate settings and keyframe requests to a live SIPSorceryMedia.FFmpeg encoder
/// through reflection on its private fields.
/// </summary>
internal static class FFmpegLabEncoderRates
{
    /// <summary>
    /// Lowest target bitrate ApplyRates accepts; anything below it fails with an invalid-rates
    /// reason before the encoder is touched.
    /// </summary>
    private const int MinBitrateBps = 100_000;

    /// <summary>VBV buffer length in seconds of the target bitrate.</summary>
    internal const double VbvBufferSeconds = 1.0;

    /// <summary>Keyframe interval in frames.</summary>
    internal const int KeyIntFrames = 60;

    /// <summary>SIPSorceryMedia.FFmpeg uses a fixed time base of 1/30.
    /// Rates are scaled by SipSorceryTimeBaseFps/targetFps.</summary>
    internal const int SipSorceryTimeBaseFps = 30;

    /// <summary>
    /// Each lookup runs once per process; a null means no private field of that name was found, and
    /// callers either fail with a reason or skip that one write.
    /// </summary>
    private static readonly FieldInfo? EndPointEncoderField = typeof(FFmpegVideoEndPoint).GetField(
        name: "_ffmpegEncoder", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? BitRateField = typeof(FFmpegVideoEncoder).GetField(
        name: "_bit_rate", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? IsEncoderInitialisedField = typeof(FFmpegVideoEncoder).GetField(
        name: "_isEncoderInitialised", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? ForceKeyFrameField = typeof(FFmpegVideoEncoder).GetField(
        name: "_forceKeyFrame", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? CodecOptionsField = typeof(FFmpegVideoEncoder).GetField(
        name: "_codecOptions", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? EncoderContextField = typeof(FFmpegVideoEncoder).GetField(
        name: "_encoderContext", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? EncoderLockField = typeof(FFmpegVideoEncoder).GetField(
        name: "_encoderLock", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? IsDisposedField = typeof(FFmpegVideoEncoder).GetField(
        name: "_isDisposed", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? BitRateToleranceField = typeof(FFmpegVideoEncoder).GetField(
        name: "_bit_rate_tolerance", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? RcMaxRateField = typeof(FFmpegVideoEncoder).GetField(
        name: "_rc_max_rate", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// BitRate and MaxRate are already scaled to the 1/30 time base; BufferBits and Tolerance are
    /// int because the AVCodecContext fields they are written into are ints.
    /// </summary>
    internal readonly record struct X264RateParams(
        long BitRate,
        long MaxRate,
        int BufferBits,
        int Tolerance);

    internal static X264RateParams ComputeX264Params(Rates rates)
    {
        // A target above 30 fps clamps to 30, giving factor 1, so rates are never scaled down.
        int effectiveFps = Math.Clamp(rates.TargetFps, 1, SipSorceryTimeBaseFps);
        // Example: TargetFps 15 gives factor 2.0, so a 1,000,000 bps target becomes bit_rate
        // 2,000,000; the encoder spreads the rate over 30 ticks per second, and doubling keeps
        // each of the 15 real frames at its intended share.
        double factor = (double)SipSorceryTimeBaseFps / effectiveFps;
        // A MaxBps below TargetBps is raised to TargetBps, so the peak never undercuts the
        // average.
        int effectiveMaxBps = Math.Max(rates.MaxBps, rates.TargetBps);

        long bitRate = (long)Math.Round(rates.TargetBps * factor);
        long maxRate = (long)Math.Round(effectiveMaxBps * factor);
        // The buffer is unscaled: the larger of one second of target and two frames at the peak,
        // e.g. target 1,000,000, max 3,000,000, 15 fps gives max(1,000,000, 400,000) = 1,000,000
        // bits.
        long bufferBits = (long)Math.Max(rates.TargetBps * VbvBufferSeconds, effectiveMaxBps * 2.0 / effectiveFps);

        // Buffer is floored at 64,000 bits and tolerance is a tenth of the scaled bit rate, at
        // least 1; the upper clamps keep the int casts from overflowing.
        return new X264RateParams(
            bitRate,
            maxRate,
            (int)Math.Clamp(bufferBits, 64_000, int.MaxValue),
            (int)Math.Clamp(bitRate / 10, 1, int.MaxValue));
    }

    /// <summary>
    /// Fixed 60-frame GOP with scenecut off, so keyframes come only on the interval or on request;
    /// vbv values are in kbit, truncated by integer division (2,500,999 becomes 2500), and
    /// invariant culture keeps digits free of locale separators.
    /// </summary>
    internal static string BuildX264Params(X264RateParams p)
        => string.Create(CultureInfo.InvariantCulture,
            $"keyint={KeyIntFrames}:min-keyint={KeyIntFrames}:scenecut=0:vbv-maxrate={p.MaxRate / 1000}:vbv-bufsize={p.BufferBits / 1000}");

    /// <summary>
    /// Applies rates to an ffmpeg encoder. Before open the settings are stored for opening;
    /// while open the live codec context is updated as well.
    /// </summary>
    public static ApplyRatesResult ApplyRates(FFmpegVideoEndPoint endPoint, Rates rates, string backendName, ILogger? logger = null, EncoderGeometrySnapshot? geometry = null)
    {
        ArgumentNullException.ThrowIfNull(endPoint);

        if (rates.TargetBps < MinBitrateBps || rates.TargetFps < 1)
        {
            return new ApplyRatesResult(ApplyStatus.Failed, Reason: $"invalid-rates bps={rates.TargetBps} fps={rates.TargetFps}");
        }

        if (EndPointEncoderField?.GetValue(endPoint) is not FFmpegVideoEncoder encoder)
        {
            return new ApplyRatesResult(ApplyStatus.Failed, Reason: "ffmpeg-encoder-missing");
        }

        // Only these four fields are required; tolerance, max rate, initialised and disposed
        // fields are optional here and handled where they are used.
        if (BitRateField is null || CodecOptionsField is null || EncoderContextField is null ||
            EncoderLockField is null)
        {
            return new ApplyRatesResult(ApplyStatus.Failed, Reason: "ffmpeg-encoder-reflection-unavailable");
        }

        var p = ComputeX264Params(rates);

        string reason;
        try
        {
            // Options are stored first in both branches, so a later open or reopen uses the same
            // values the live context receives.
            StoreOpenOptions(encoder, p);

            // This read is outside the lock; TryWriteLiveContext re-checks it under the lock, so a
            // close in between yields a failed result rather than a write to a gone context.
            if (IsEncoderInitialisedField?.GetValue(encoder) is true)
            {
                if (!TryWriteLiveContext(encoder, p))
                {
                    return new ApplyRatesResult(ApplyStatus.Failed, Reason: "live-context-unavailable");
                }

                reason = "live-x264-reconfig";
            }
            else
            {
                // Pre-open: SetBitrate retains the value but becomes usable once the encoder is opened.
                encoder.SetBitrate(bitRate: p.BitRate, tolerance: p.Tolerance, reorderDepth: null, maxBitrate: p.MaxRate);
                // The reason string also picks the log level below: Debug for a live reconfig,
                // Information for pre-open.
                reason = "configured-pre-open";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including StoreOpenOptions failing to find the options dictionary,
            // becomes a failed result named after the exception type.
            return new ApplyRatesResult(ApplyStatus.Failed, Reason: $"apply-threw:{ex.GetType().Name}");
        }

        logger?.Log(reason == "live-x264-reconfig" ? LogLevel.Debug : LogLevel.Information,
            "Encoder rates Applied backend={Backend} targetBps={TargetBps} maxBps={MaxBps} targetFps={TargetFps} x264BitRate={X264BitRate} vbvMax={VbvMax} vbvBuf={VbvBuf} visible={VisW}x{VisH} reason={Reason}",
            backendName, rates.TargetBps, Math.Max(rates.MaxBps, rates.TargetBps), rates.TargetFps,
            p.BitRate, p.MaxRate, p.BufferBits,
            geometry?.VisibleWidth ?? 0, geometry?.VisibleHeight ?? 0, reason);

        // The Applied result carries the unscaled target, not the scaled x264 bit rate.
        return new ApplyRatesResult(ApplyStatus.Applied, rates.TargetBps, reason);
    }

    /// <summary>
    /// Returns false and does nothing unless the encoder is found and initialised; otherwise the
    /// stored rate fields are read under the lock and passed back to SetBitrate, with null for any
    /// field missing or of another type.
    /// </summary>
    public static bool ResetForGeometryChange(FFmpegVideoEndPoint endPoint)
    {
        if (EndPointEncoderField?.GetValue(endPoint) is not FFmpegVideoEncoder encoder
            || IsEncoderInitialisedField?.GetValue(encoder) is not true)
        {
            return false;
        }

        // With no lock object the encoder instance itself is the monitor.
        var encoderLock = EncoderLockField?.GetValue(encoder) ?? encoder;
        long? bitRate;
        int? tolerance;
        long? maxRate;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(encoderLock, ref lockTaken);
            bitRate = BitRateField?.GetValue(encoder) as long?;
            tolerance = BitRateToleranceField?.GetValue(encoder) as int?;
            maxRate = RcMaxRateField?.GetValue(encoder) as long?;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(encoderLock);
            }
        }

        // The values read are handed back unchanged, so the rates held before the geometry change
        // carry over.
        encoder.SetBitrate(bitRate, tolerance, null, maxRate);
        return true;
    }

    /// <summary>
    /// False also when the reflection lookups failed, not only when the encoder is closed.
    /// </summary>
    public static bool IsEncoderOpen(FFmpegVideoEndPoint endPoint)
    {
        return EndPointEncoderField?.GetValue(endPoint) is FFmpegVideoEncoder encoder
            && IsEncoderInitialisedField?.GetValue(encoder) is true;
    }

    /// <summary>
    /// Forces a keyframe on the encoder, verifies that the encoder's keyframe flag is set and
    /// optionally resubmits the sticky frame.
    /// </summary>
    public static KeyFrameRequestResult RequestKeyFrame(
        FFmpegVideoEndPoint endPoint,
        KeyFrameReason reason,
        ILogger? logger = null,
        Action? resubmitStickyFrame = null)
    {
        ArgumentNullException.ThrowIfNull(endPoint);

        try
        {
            // The public call does the work; the reflection below only confirms it.
            endPoint.ForceKeyFrame();
        }
        catch (Exception ex)
        {
            return new KeyFrameRequestResult(ApplyStatus.Failed,
                Reason: $"force-keyframe-threw:{ex.GetType().Name}");
        }

        // If the encoder or its flag field can't be reached, the result is a failure even though
        // ForceKeyFrame returned normally.
        if (EndPointEncoderField?.GetValue(endPoint) is FFmpegVideoEncoder encoder
            && ForceKeyFrameField is not null)
        {
            // The flag must read exactly true; a missing or non-bool value counts as not set.
            if (ForceKeyFrameField.GetValue(encoder) is not true)
            {
                return new KeyFrameRequestResult(ApplyStatus.Failed, Reason: "force-keyframe-flag-not-set");
            }
        }
        else
        {
            return new KeyFrameRequestResult(ApplyStatus.Failed, Reason: "force-keyframe-unverified");
        }

        bool stickyResubmitted = false;
        if (resubmitStickyFrame is not null)
        {
            try
            {
                // Runs only after the flag is confirmed set.
                resubmitStickyFrame();
                stickyResubmitted = true;
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "FFmpeg sticky keyframe resubmit failed reason={Reason}", reason);
                return new KeyFrameRequestResult(ApplyStatus.Failed,
                    Reason: $"sticky-resubmit-threw:{ex.GetType().Name}");
            }
        }

        logger?.LogDebug(
            "Encoder keyframe requested backend=ffmpeg-sw reason={Reason} status={Status} stickyResubmit={Sticky}",
            reason, ApplyStatus.Applied, stickyResubmitted);

        // The reason is armed:<reason>, or armed+sticky-resubmit:<reason> when the resubmit ran.
        return new KeyFrameRequestResult(ApplyStatus.Applied, stickyResubmitted ? $"armed+sticky-resubmit:{reason}" : $"armed:{reason}");
    }

    private static void StoreOpenOptions(FFmpegVideoEncoder encoder, X264RateParams p)
    {
        // The null-forgiving access relies on ApplyRates having checked these fields; a missing
        // dictionary throws, which ApplyRates turns into a failed result.
        var codecOptions = CodecOptionsField!.GetValue(encoder) as Dictionary<string, string>
            ?? throw new InvalidOperationException("ffmpeg codec options unavailable");

        var encoderLock = EncoderLockField!.GetValue(encoder) ?? encoder;
        lock (encoderLock)
        {
            codecOptions["x264-params"] = BuildX264Params(p);
            // forced-idr=1 asks libx264 to emit forced keyframes as IDR frames.
            codecOptions["forced-idr"] = "1";

            // The stored rate fields are only overwritten on an open encoder; before open
            // ApplyRates uses SetBitrate instead.
            if (IsEncoderInitialisedField?.GetValue(encoder) is true)
            {
                BitRateField!.SetValue(encoder, p.BitRate);
                BitRateToleranceField?.SetValue(encoder, p.Tolerance);
                RcMaxRateField?.SetValue(encoder, p.MaxRate);
            }
        }
    }

    /// <summary>
    /// Nests the encoder monitor outside the lock object and re-checks disposed, initialised and
    /// the context pointer under both; any failed check returns false with nothing written.
    /// </summary>
    private static unsafe bool TryWriteLiveContext(FFmpegVideoEncoder encoder, X264RateParams p)
    {
        var encoderLock = EncoderLockField!.GetValue(encoder);
        // Unlike the other paths there is no fallback to the encoder object: a missing lock object
        // means false.
        if (encoderLock is null || IsDisposedField is null)
        {
            return false;
        }

        lock (encoder)
        {
            lock (encoderLock)
            {
                // is not false treats a missing or non-bool disposed value as disposed.
                if (IsDisposedField.GetValue(encoder) is not false
                    || IsEncoderInitialisedField?.GetValue(encoder) is not true
                    || EncoderContextField!.GetValue(encoder) is not Pointer ptr)
                {
                    return false;
                }

                // The field holds a boxed native pointer, unboxed so the context can be written in
                // place.
                var ctx = (AVCodecContext*)Pointer.Unbox(ptr);
                if (ctx == null)
                {
                    return false;
                }

                // All four values come from the same ComputeX264Params result as the stored
                // options.
                ctx->bit_rate = p.BitRate;
                ctx->rc_max_rate = p.MaxRate;
                ctx->rc_buffer_size = p.BufferBits;
                ctx->bit_rate_tolerance = p.Tolerance;
                return true;
            }
        }
    }
}
