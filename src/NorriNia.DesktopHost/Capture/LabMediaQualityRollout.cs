/*
 * Turns quality tiers, network feedback and encoder overload signals into encoder rate updates for
 * an encoded capture source. MediaQualityController combines three inputs into Rates: the adaptive
 * target, the current CaptureSoftScale tier and any overload cap. Feedback that changes width is
 * routed to CaptureSoftScale.ApplyQuality, and other feedback pushes rates at once.
 * TryApplyCurrentTier pushes rates only when CaptureSoftScale.QualityGeneration differs from the
 * last settled one, and it waits on a timed backoff after failures. Both push paths share one
 * lock, so this controller's ApplyRates calls never overlap.
 */
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorriNia.DesktopHost.Capture;

internal readonly record struct LabMonitorBounds(
    int Index,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary);

/// <summary>
/// One rung of the quality ladder: a width ceiling, a frame-rate target and per-codec bitrates. The
/// static rungs rise in width from 1280 to 3840, and Auto and Native keep Medium's 12 fps,
/// differing only in width and bitrate.
/// </summary>
internal readonly struct LabQualityTiers
{
    public static readonly LabQualityTiers Low = new(
        LabQualityTierKind.Low,
        maxWidth: 1280,
        targetFps: 10,
        vp9BitrateBps: 1_000_000,
        h264BitrateBps: 1_200_000);

    public static readonly LabQualityTiers Medium = new(
        LabQualityTierKind.Medium,
        maxWidth: 1920,
        targetFps: 12,
        vp9BitrateBps: 1_800_000,
        h264BitrateBps: 2_000_000);

    public static readonly LabQualityTiers Auto = new(
        LabQualityTierKind.Auto,
        maxWidth: 2560,
        targetFps: 12,
        vp9BitrateBps: 3_000_000,
        h264BitrateBps: 3_500_000);

    public static readonly LabQualityTiers Native = new(
        LabQualityTierKind.Native,
        maxWidth: 3840,
        targetFps: 12,
        vp9BitrateBps: 6_000_000,
        h264BitrateBps: 8_000_000);

    public LabQualityTiers(
        LabQualityTierKind kind,
        int maxWidth,
        int targetFps,
        int vp9BitrateBps,
        int h264BitrateBps)
    {
        Kind = kind;
        MaxWidth = maxWidth;
        TargetFps = targetFps;
        Vp9BitrateBps = vp9BitrateBps;
        H264BitrateBps = h264BitrateBps;
    }

    public LabQualityTierKind Kind { get; }

    public int MaxWidth { get; }

    public int TargetFps { get; }

    public int Vp9BitrateBps { get; }

    public int H264BitrateBps { get; }

    /// <summary>Maps legacy pixel tiers to an exact product rung.</summary>
    public static LabQualityTiers? FromMaxWidth(int maxWidth) => maxWidth switch
    {
        1280 => Low,
        1920 => Medium,
        2560 => Auto,
        3840 => Native,
        _ => null,
    };

    /// <summary>
    /// Math.Max guards against a divide by zero, so a 0 fps tier yields 1 s; Low at 10 fps gives
    /// 100 ms and the 12 fps rungs about 83.3 ms.
    /// </summary>
    public TimeSpan MinFrameInterval
        => TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, TargetFps));
}

/// <summary>Environment gate helpers for WGC lab capture (opt-in only).</summary>
internal static class LabWgcCaptureOptions
{
    public const string EnvObvazaRa = "OBVAZA_RA_USE_WGC_LAB_CAPTURE";
    public const string EnvRemoteAssist = "RemoteAssist__UseWgcLabCapture";

    /// <summary>
    /// A supplied override decides outright, even when it is false, and then neither environment
    /// variable is read; without an override both are read on every call.
    /// </summary>
    public static bool IsEnabled(bool? overrideValue = null)
    {
        if (overrideValue.HasValue)
            return overrideValue.Value;
        return IsTruthy(Environment.GetEnvironmentVariable(EnvObvazaRa))
            || IsTruthy(Environment.GetEnvironmentVariable(EnvRemoteAssist));
    }

    internal static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // Trims and lowercases with the invariant culture before matching, so " Yes " or "TRUE"
        // count as true while "2", "y" or "enabled" do not.
        return value.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            _ => false,
        };
    }
}

/// <summary>
/// Generation-aware ladder apply for encoded sources.
/// </summary>
internal sealed class MediaQualityController
{
    private readonly LabVideoCodecKind _codec;
    private readonly ILogger _logger;
    private readonly AdaptiveRateController _adaptive;
    /// <summary>
    /// Serializes ApplyRates between OnNetworkFeedback and TryApplyCurrentTier so two rate pushes
    /// never reach the source at once.
    /// </summary>
    private readonly object _applyGate = new();
    /// <summary>
    /// Last quality generation that settled as Applied, RequiresRestart or Unsupported; it is -1
    /// until one settles and is accessed with Volatile.
    /// </summary>
    private int _appliedGeneration = -1;
    /// <summary>
    /// Generation whose last apply failed; with _retryNotBeforeTicks, a millisecond TickCount64
    /// deadline, it delays retries of that same generation only.
    /// </summary>
    private int _failedGeneration = -1;
    private long _retryNotBeforeTicks;
    private int _failStreak;
    private int? _overloadFpsCap;

    public MediaQualityController(
        LabVideoCodecKind codec,
        ILogger? logger = null,
        AdaptiveRateController? adaptive = null)
    {
        // Mjpeg is recorded as Vp9; _codec is only a label in log and telemetry output here.
        _codec = codec == LabVideoCodecKind.Mjpeg ? LabVideoCodecKind.Vp9 : codec;
        _logger = logger ?? NullLogger.Instance;
        // A fresh AdaptiveRateController is created when none is passed, so its state is private
        // to this controller unless a shared one is supplied.
        _adaptive = adaptive ?? new AdaptiveRateController();
    }

    /// <summary>Seeds pacer/cap for the current adaptive fps tier.</summary>
    public void Activate()
    {
        // Pushes the adaptive fps target into CaptureSoftScale before any feedback arrives, so
        // pacing starts from the adaptive controller's current state.
        CaptureSoftScale.SetAdaptiveFpsCap(_adaptive.Current.TargetFps);
    }

    internal int AppliedGeneration => Volatile.Read(ref _appliedGeneration);
    internal AdaptiveRateController Adaptive => _adaptive;

    /// <summary>
    /// Overload-only in this encoder path. When present, caps the fps of built rates (does
    /// not mutate <see cref="LabQualityTiers.TargetFps"/> tier semantics).
    /// </summary>
    public void NoteEncodeOverload(bool overloaded, int? suggestedFpsCap = null)
    {
        if (!overloaded)
        {
            _overloadFpsCap = null;
            return;
        }

        // A positive suggestion is clamped to 1..30, so 45 becomes 30; a missing or non-positive
        // one falls back to 8 fps. Clearing overload drops the cap entirely.
        _overloadFpsCap = suggestedFpsCap is > 0
            ? Math.Clamp(suggestedFpsCap.Value, 1, 30)
            : 8;
    }

    /// <summary>
    /// Snapshot rates for applying the currently selected manual/Auto/Native quality tier.
    /// </summary>
    public Rates BuildRatesForCurrentTier()
    {
        AdaptiveQualityTarget adaptive = _adaptive.Current;
        LabQualityTiers tier = CaptureSoftScale.CurrentTier;
        // Bitrates come only from the adaptive target. Fps is the lowest of the adaptive fps, the
        // tier fps and the overload cap, floored at 1; adaptive 15, Low tier 10 and cap 8 give 8
        // fps.
        var fps = Math.Min(adaptive.TargetFps, tier.TargetFps);
        if (_overloadFpsCap is { } cap)
            fps = Math.Min(fps, cap);
        return new Rates(adaptive.TargetBps, adaptive.MaxBps, Math.Max(1, fps));
    }

    /// <summary>
    /// Apply a network receiver feedback sample: update adaptive feedback, apply any resolution
    /// step (which bumps the quality generation and coalesces to a keyframe) or a conservative
    /// hardware bitrate/fps update.
    /// </summary>
    public void OnNetworkFeedback(ILabEncodedCaptureVideoSource source, NetworkFeedbackSample sample)
    {
        ArgumentNullException.ThrowIfNull(source);
        var before = _adaptive.Current;
        if (!_adaptive.OnFeedback(sample, out var after))
            return;

        // The fps cap is updated before the width check, so a resolution step still carries the
        // new fps target to CaptureSoftScale.
        CaptureSoftScale.SetAdaptiveFpsCap(after.TargetFps);

        var resolutionChanged = after.MaxWidth != CaptureSoftScale.EffectiveMaxWidth;
        // Logs at Information only when width or fps changes, and bitrate-only changes stay at
        // Debug; loss is reported per mille, so 0.025 becomes 25.
        _logger.Log(
            resolutionChanged || before.TargetFps != after.TargetFps ? LogLevel.Information : LogLevel.Debug,
            "Adaptive quality targetBps={TargetBps} fps={Fps} maxWidth={MaxWidth} source={Source} recvBps={RecvBps} lossPm={LossPm} rttMs={Rtt} queueMs={Queue}",
            after.TargetBps,
            after.TargetFps,
            after.MaxWidth,
            sample.Source,
            sample.RecvBps,
            (int)Math.Round(sample.LossFraction * 1000),
            sample.RttMs,
            sample.QueueMs);

        MediaJsonlWriter.Current?.Write(
            "quality_auto",
            new Dictionary<string, object?>
            {
                ["bitrate_cfg"] = after.TargetBps,
                ["fps_cfg"] = after.TargetFps,
                ["max_width"] = after.MaxWidth,
                ["source"] = sample.Source.ToString(),
                ["recv_bps"] = sample.RecvBps,
                ["loss_pm"] = (int)Math.Round(sample.LossFraction * 1000),
                ["rtt_ms"] = sample.RttMs,
                ["queue_ms"] = sample.QueueMs,
            });

        if (resolutionChanged)
        {
            // Resolution steps go through the ladder exactly like manual quality changes.
            CaptureSoftScale.ApplyQuality(after.MaxWidth);
            // Returns before ApplyRates; the encoder update for the new width is left to
            // TryApplyCurrentTier, which acts on a changed CaptureSoftScale.QualityGeneration.
            return;
        }

        // Changes to bitrate or fps alone go straight to the source under the shared lock.
        // Failures and exceptions are only logged: no retry is scheduled and the applied
        // generation is left as is.
        lock (_applyGate)
        {
            try
            {
                var result = source.ApplyRates(BuildRatesForCurrentTier());
                if (result.Status == ApplyStatus.Failed)
                    _logger.LogDebug("Adaptive live ApplyRates failed reason={Reason}.", result.Reason);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Adaptive live ApplyRates threw codec={Codec}.", _codec);
            }
        }
    }

    /// <summary>
    /// If the quality generation advanced, push the current tier via <see cref="ILabEncodedCaptureVideoSource.ApplyRates"/>.
    /// Optionally requests a QualityChange keyframe on success.
    /// </summary>
    public ApplyRatesResult? TryApplyCurrentTier(
        ILabEncodedCaptureVideoSource source,
        bool requestKeyframe = true,
        bool force = false,
        bool encoderRateControlSupported = true)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The generation is read once and used for the gate checks, the telemetry record and the
        // state update, so a bump during the apply is picked up by a later call.
        var generation = CaptureSoftScale.QualityGeneration;
        if (!force && generation == Volatile.Read(ref _appliedGeneration))
            return null;

        // A generation that just failed is skipped until its backoff expires, but a newer
        // generation bypasses the backoff at once; force skips both gates.
        if (!force && generation == _failedGeneration && Environment.TickCount64 < Volatile.Read(ref _retryNotBeforeTicks))
            return null;

        var tier = CaptureSoftScale.CurrentTier;
        var rates = BuildRatesForCurrentTier();

        ApplyRatesResult result;
        try
        {
            lock (_applyGate)
            {
                // An encoder without tier rate control records the generation as Unsupported.
                result = encoderRateControlSupported
                    ? source.ApplyRates(rates)
                    : new ApplyRatesResult(ApplyStatus.Unsupported, null, "encoder-rate-control-unsupported");
            }
        }
        catch (Exception ex)
        {
            // An exception counts as a failure for backoff, but it returns a synthetic result and
            // skips the Information log and the telemetry record.
            _logger.LogDebug(ex, "MediaQualityController ApplyRates threw codec={Codec}.", _codec);
            ScheduleFailedRetry(generation);
            return new ApplyRatesResult(ApplyStatus.Failed, null, "exception");
        }

        _logger.LogInformation(
            "MediaQualityController ApplyRates status={Status} readBackBps={ReadBackBps} reason={Reason} tier={Tier} targetBps={TargetBps} fps={Fps} codec={Codec}",
            result.Status,
            result.ReadBackBps,
            result.Reason,
            tier.Kind,
            rates.TargetBps,
            rates.TargetFps,
            _codec);

        MediaJsonlWriter.Current?.Write(
            "rates_apply",
            new Dictionary<string, object?>
            {
                ["status"] = result.Status.ToString(),
                ["read_back_bps"] = result.ReadBackBps,
                ["reason"] = result.Reason,
                ["tier"] = tier.Kind.ToString(),
                ["bitrate_cfg"] = rates.TargetBps,
                ["fps_cfg"] = rates.TargetFps,
                ["codec"] = _codec.ToString(),
                ["quality_gen"] = generation,
            });

        // Applied, RequiresRestart and Unsupported all mark the generation settled so it is not
        // pushed again; only Failed leaves it pending for a backoff retry.
        switch (result.Status)
        {
            case ApplyStatus.Applied:
                Volatile.Write(ref _appliedGeneration, generation);
                _failStreak = 0;
                _failedGeneration = -1;
                if (requestKeyframe)
                    TryRequestQualityKeyframe(source);
                break;
            case ApplyStatus.RequiresRestart:
                Volatile.Write(ref _appliedGeneration, generation);
                _failStreak = 0;
                _failedGeneration = -1;
                // Restart-class applies always request a keyframe, regardless of requestKeyframe.
                TryRequestQualityKeyframe(source);
                break;
            case ApplyStatus.Failed:
                ScheduleFailedRetry(generation);
                break;
            case ApplyStatus.Unsupported:
                Volatile.Write(ref _appliedGeneration, generation);
                _failStreak = 0;
                break;
        }

        return result;
    }

    /// <summary>
    /// Keyframe requests are best effort: statuses other than success are logged at Debug, and
    /// thrown exceptions are swallowed, so neither changes the result the caller gets.
    /// </summary>
    private void TryRequestQualityKeyframe(ILabEncodedCaptureVideoSource source)
    {
        try
        {
            var keyframe = source.RequestKeyFrame(KeyFrameReason.QualityChange);
            switch (keyframe.Status)
            {
                case ApplyStatus.Applied:
                case ApplyStatus.RequiresRestart:
                    break;
                default:
                    _logger.LogDebug(
                        "MediaQualityController QualityChange keyframe status={Status} reason={Reason}",
                        keyframe.Status,
                        keyframe.Reason);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MediaQualityController QualityChange keyframe threw.");
        }
    }

    private void ScheduleFailedRetry(int generation)
    {
        _failedGeneration = generation;
        // The cap of 6 bounds the shift at 5: streak 1 waits 50 ms, streak 3 waits 200 ms, and
        // streak 6 or more waits 1600 ms.
        _failStreak = Math.Min(_failStreak + 1, 6);
        // Moderate backoff: 50ms * 2^(streak-1), capped at 1.6s.
        int delayMs = 50 << (Math.Max(0, _failStreak - 1));
        Volatile.Write(ref _retryNotBeforeTicks, Environment.TickCount64 + delayMs);
    }
}
