/*
 * Turns network feedback samples into a quality target made of a bitrate, a frame rate and a
 * maximum capture width. OnFeedback holds a lock for each sample. It applies viewer reports
 * directly, and applies receiver reports only once viewer reports have gone stale. It then moves
 * along the width ladder, clamps the rate between a fixed floor and a pixel-based ceiling, and
 * picks the frame rate from the rate relative to a pixel-based nominal rate. Timestamps from the
 * injected clock decide how often the rate may fall or rise and when the resolution may change.
 * The native size comes from an injectable delegate, which defaults to
 * CaptureSoftScale.LastNativeSize.
 */
namespace NorriNia.DesktopHost.Capture;

internal sealed class AdaptiveRateController
{
    public const int FloorBps = 200_000;
    public const int StartBps = 2_500_000;
    public const int MaxFps = 12;
    internal const double SevereLoss = 0.10;
    internal const double ModerateLoss = 0.04;
    internal const double GoodLoss = 0.02;
    internal const int SevereQueueMs = 400;
    internal const int ModerateQueueMs = 150;
    internal const int GoodQueueMs = 60;
    internal const long SevereDecreaseIntervalMs = 700;
    internal const long ModerateDecreaseIntervalMs = 1_000;
    internal const long IncreaseHoldAfterDecreaseMs = 2_000;
    internal const long IncreaseIntervalMs = 450;
    internal const long FastRampAfterCongestionMs = 10_000;
    // Receiver-side reports are acted on only when viewer feedback is stale.
    internal const long ViewerFeedbackFreshMs = 3_000;
    // Resolution ladder: only below the floor for sustained time, and at most one
    // step per 5s.
    internal const long StepDownBelowMinMs = 3_000;
    internal const long MinResolutionChangeIntervalMs = 5_000;
    internal const long StepUpBaseHoldMs = 15_000;
    internal const long StepUpMaxHoldMs = 120_000;
    internal const long FailedStepUpWindowMs = 10_000;

    // Ceiling index 0 = the capability ceiling the captured display can reach.
    internal static readonly int[] WidthLadder = [3840, 2560, 1920, 1280];

    private readonly Func<long> _clockMs;
    private readonly Func<(int Width, int Height)> _nativeSize;
    private readonly object _gate = new();
    private int _targetBps;
    private int _fps;
    private int _maxWidth;
    /// <summary>
    /// Timestamps start at long.MinValue / 4. For clock values well below long.MaxValue, now minus
    /// such a timestamp exceeds every interval without overflowing, so the first sample is never
    /// held back by a hold time.
    /// </summary>
    private long _lastDecreaseMs = long.MinValue / 4;
    private long _lastIncreaseMs = long.MinValue / 4;
    private long _lastCongestionMs = long.MinValue / 4;
    private long _lastViewerFeedbackMs = long.MinValue / 4;
    private long _lastResolutionChangeMs = long.MinValue / 4;
    private long _lastStepUpMs = long.MinValue / 4;
    /// <summary>
    /// A value of -1 means the rate is not currently below the current rung's minimum; otherwise it
    /// holds the time when it first fell below.
    /// </summary>
    private long _belowMinSinceMs = -1;
    /// <summary>
    /// The step-up hold starts at 15 s and doubles after each step-up that is followed by a
    /// step-down, up to 120 s.
    /// </summary>
    private long _stepUpHoldMs = StepUpBaseHoldMs;

    public AdaptiveRateController(
        Func<long>? clockMs = null,
        Func<(int Width, int Height)>? nativeSize = null)
    {
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        _nativeSize = nativeSize ?? (() => CaptureSoftScale.LastNativeSize);
        _maxWidth = WidthLadder[0]; // sessions run at native resolution until the network proves otherwise
        // The start rate is limited by the ceiling at the top rung. On a 1920x1080 display the top
        // rung yields the native 2,073,600 pixels, so the ceiling is 6,220,800 and 2,500,000 stays
        // unchanged.
        _targetBps = Math.Min(StartBps, CeilingBps(PixelsAt(_maxWidth)));
        // With 2,500,000 over a nominal 2,073,600 the supply is about 1.2, which is at least 0.35,
        // so the session starts at 12 fps.
        _fps = FpsFor(_targetBps, NominalBps(PixelsAt(_maxWidth)), MaxFps);
    }

    public AdaptiveQualityTarget Current
    {
        // The snapshot is taken under the lock so that rate, fps and width come from the same
        // moment.
        get { lock (_gate) return Snapshot(); }
    }

    /// OnFeedback returns true when the target changed.
    public bool OnFeedback(NetworkFeedbackSample sample, out AdaptiveQualityTarget target)
    {
        lock (_gate)
        {
            // The returned flag compares this snapshot with the final one using
            // AdaptiveQualityTarget's != operator.
            var before = Snapshot();
            var now = _clockMs();
            if (sample.Source == NetworkFeedbackSource.ViewerReport)
            {
                _lastViewerFeedbackMs = now;
                ApplyViewerSample(sample, now);
            }
            // Receiver reports only drive the rate once viewer feedback has gone stale.
            else if (now - _lastViewerFeedbackMs >= ViewerFeedbackFreshMs)
            {
                ApplyReceiverReport(sample, now);
            }

            // The width is settled before clamping, so the ceiling and the nominal rate below
            // belong to the new rung. A step down can therefore also pull the rate down to a lower
            // ceiling.
            UpdateResolution(now);
            var pixels = PixelsAt(_maxWidth);
            // A cut below 200,000 is raised back to 200,000. Any rise above the rung's ceiling is
            // cut to that ceiling.
            _targetBps = Math.Clamp(_targetBps, FloorBps, CeilingBps(pixels));
            // The current fps is passed in so that FpsFor can apply its lower thresholds for
            // keeping a rate already in use.
            _fps = FpsFor(_targetBps, NominalBps(pixels), _fps);
            target = Snapshot();
            return target != before;
        }
    }

    private void ApplyViewerSample(NetworkFeedbackSample s, long now)
    {
        var loss = Math.Clamp(s.LossFraction, 0.0, 1.0);
        var queueMs = s.QueueMs;
        // A sample that is severe is also moderate; the else-if chain applies only the severe
        // branch. A sample that is neither moderate nor good, such as loss 0.03 with a 100 ms
        // queue, leaves the rate unchanged.
        var severe = loss >= SevereLoss || queueMs >= SevereQueueMs;
        var moderate = loss >= ModerateLoss || queueMs >= ModerateQueueMs;
        var good = loss < GoodLoss && queueMs < GoodQueueMs;

        if (severe)
        {
            // Congestion is recorded even when the interval blocks the cut. This keeps the fast
            // ramp and the resolution step-up on hold.
            _lastCongestionMs = now;
            if (now - _lastDecreaseMs >= SevereDecreaseIntervalMs)
            {
                // Cut by 30%; when the viewer still receives a sizeable share of the target but
                // less than the cut, follow the measured rate instead, never below half the target.
                var cut = _targetBps * 0.7;
                // Example: with a target of 2,000,000 the cut is 1,400,000. If RecvBps is
                // 1,000,000, it is at least 600,000 and 900,000 is below 1,400,000, so the cut
                // becomes max(900,000, 1,000,000) = 1,000,000. If RecvBps is 500,000, the plain
                // 1,400,000 applies.
                if (s.RecvBps >= _targetBps * 0.3 && s.RecvBps * 0.9 < cut)
                {
                    cut = Math.Max(s.RecvBps * 0.9, _targetBps * 0.5);
                }
                // The cast truncates toward zero; the clamp in OnFeedback then enforces the floor.
                _targetBps = (int)cut;
                _lastDecreaseMs = now;
            }
        }
        else if (moderate)
        {
            _lastCongestionMs = now;
            if (now - _lastDecreaseMs >= ModerateDecreaseIntervalMs)
            {
                // A moderate sample cuts 12%, at most once per second.
                _targetBps = (int)(_targetBps * 0.88);
                _lastDecreaseMs = now;
            }
        }
        else if (good
            && now - _lastDecreaseMs >= IncreaseHoldAfterDecreaseMs
            && now - _lastIncreaseMs >= IncreaseIntervalMs)
        {
            // The viewer counts as keeping up when it receives at least half of the current
            // target.
            var recvNearTarget = s.RecvBps >= _targetBps * 0.5;
            // From the start rate upwards the rate only rises while the viewer keeps up.
            if (!recvNearTarget && _targetBps >= StartBps)
            {
                return;
            }
            // The rate climbs 12% per step once 10 s have passed without congestion, and 5% per
            // step before that.
            var multiplier = now - _lastCongestionMs >= FastRampAfterCongestionMs
                ? 1.12
                : 1.05;
            var increased = (int)(_targetBps * multiplier);
            // Without proven pull the increase stops at the start rate.
            _targetBps = recvNearTarget
                ? increased
                : Math.Min(increased, StartBps);
            _lastIncreaseMs = now;
        }
    }

    /// <summary>
    /// Receiver reports look only at loss. Their cuts have no minimum interval, and their rises
    /// need no increase interval.
    /// </summary>
    private void ApplyReceiverReport(NetworkFeedbackSample s, long now)
    {
        var loss = Math.Clamp(s.LossFraction, 0.0, 1.0);
        if (loss >= SevereLoss)
        {
            _lastCongestionMs = now;
            _targetBps = (int)(_targetBps * 0.7);
            _lastDecreaseMs = now;
        }
        else if (loss >= ModerateLoss)
        {
            _lastCongestionMs = now;
            _targetBps = (int)(_targetBps * 0.88);
            _lastDecreaseMs = now;
        }
        else if (loss < 0.01
            && now - _lastDecreaseMs >= IncreaseHoldAfterDecreaseMs)
        {
            // Below the start rate this adds 5%, up to the start rate: 2,400,000 becomes
            // 2,500,000. At or above the start rate the Max returns the target itself, so
            // 3,000,000 stays unchanged, yet the increase time is still recorded.
            _targetBps = Math.Min((int)(_targetBps * 1.05), Math.Max(StartBps, _targetBps));
            _lastIncreaseMs = now;
        }
    }

    /// <summary>
    /// Moves the width down one rung after the rate has stayed below the rung's minimum for 3 s and
    /// 5 s have passed since the last change. It moves one rung up when the rate reaches 1.5 times
    /// the upper rung's minimum and both congestion and the last change are older than the current
    /// hold.
    /// </summary>
    private void UpdateResolution(long now)
    {
        var ladder = EffectiveLadder();
        var idx = Array.IndexOf(ladder, _maxWidth);
        if (idx < 0)
        {
            // Ceiling changed under us (e.g. display mode change) — snap to the nearest lower rung
            idx = 0;
            // The ladder is in descending order, so this stops at the first rung no wider than the
            // current width, or at the narrowest rung.
            while (idx < ladder.Length - 1 && ladder[idx] > _maxWidth)
            {
                idx++;
            }
            _maxWidth = ladder[idx];
        }

        // For 1920x1080 this is 150,000 + 2,073,600 / 5 = 564,720.
        var minBps = MinBps(PixelsAt(_maxWidth));
        // The narrowest rung never steps down. A low rate there falls through to the step-up path
        // instead.
        if (idx < ladder.Length - 1 && _targetBps < minBps)
        {
            if (_belowMinSinceMs < 0)
            {
                _belowMinSinceMs = now;
            }

            if (now - _belowMinSinceMs >= StepDownBelowMinMs && now - _lastResolutionChangeMs >= MinResolutionChangeIntervalMs)
            {
                // Leaking down right after a step-up doubles the next hold
                // (capped at 2 min) so the ladder oscillation backs off.
                if (now - _lastStepUpMs < FailedStepUpWindowMs)
                {
                    _stepUpHoldMs = Math.Min(_stepUpHoldMs * 2, StepUpMaxHoldMs);
                }
                _maxWidth = ladder[idx + 1];
                _lastResolutionChangeMs = now;
                _belowMinSinceMs = -1;
            }
            // While the rate is below the minimum, no step-up is considered, even before the 3 s
            // are up.
            return;
        }

        // The below-minimum timer resets as soon as the rate recovers, so the 3 s must be
        // continuous.
        _belowMinSinceMs = -1;
        if (idx == 0)
        {
            return;
        }

        var upWidth = ladder[idx - 1];
        // Step up with 50% headroom over the up-rung floor, not the raw floor.
        var upBps = MinBps(PixelsAt(upWidth)) * 1.5;
        if (_targetBps >= upBps
            && now - _lastCongestionMs >= _stepUpHoldMs
            && now - _lastResolutionChangeMs >= _stepUpHoldMs)
        {
            _maxWidth = upWidth;
            _lastResolutionChangeMs = now;
            _lastStepUpMs = now;
        }
        else if (now - _lastStepUpMs >= StepUpMaxHoldMs && _stepUpHoldMs > StepUpBaseHoldMs)
        {
            // Long after the last step-up the extra hold is relaxed back to the base.
            _stepUpHoldMs = StepUpBaseHoldMs;
        }
    }

    /// <summary>
    /// On a 1920-wide display this yields [3840, 1280]. The top rung then maps to the native size,
    /// because ComputeFrameSize does not scale widths that are within the cap.
    /// </summary>
    internal int[] EffectiveLadder()
    {
        var (nativeWidth, _) = NativeOrDefault();
        // Besides the top rung, only rungs narrower than the display are offered.
        List<int> ladder = new(WidthLadder.Length) { WidthLadder[0] };
        for (var i = 1; i < WidthLadder.Length; i++)
        {
            if (WidthLadder[i] < nativeWidth)
            {
                ladder.Add(WidthLadder[i]);
            }
        }
        return ladder.ToArray();
    }

    private AdaptiveQualityTarget Snapshot()
        => new(_targetBps, (int)(_targetBps * 1.3), _fps, _maxWidth);

    private (int Width, int Height) NativeOrDefault()
    {
        var (w, h) = _nativeSize();
        // A size below 16 in either dimension, including the (0, 0) reported before any native
        // size is recorded, is treated as 1920x1080.
        if (w < 16 || h < 16)
        {
            return (1920, 1080);
        }
        return (w, h);
    }

    private long PixelsAt(int maxWidth)
    {
        var (nativeWidth, nativeHeight) = NativeOrDefault();
        var (w, h) = CaptureSoftScale.ComputeFrameSize(nativeWidth, nativeHeight, maxWidth);
        // The Max keeps the pixel count at least 1 when ComputeFrameSize returns (0, 0).
        return Math.Max(1L, (long)w * h);
    }

    /// <summary>
    /// Minimum rate: 150,000 plus one fifth of the pixel count, capped at int.MaxValue.
    /// </summary>
    internal static int MinBps(long pixels) => (int)Math.Min(int.MaxValue, 150_000 + pixels / 5);

    /// <summary>
    /// Nominal rate: one bit per pixel, clamped to 1.2–12 Mbps.
    /// </summary>
    internal static int NominalBps(long pixels) => (int)Math.Clamp(pixels, 1_200_000, 12_000_000);

    /// <summary>
    /// Ceiling: three bits per pixel, clamped to 1.2–16 Mbps. A 3840x2160 frame gives 24,883,200
    /// and is capped at 16,000,000.
    /// </summary>
    internal static int CeilingBps(long pixels) => (int)Math.Clamp(pixels * 3L, 1_200_000, 16_000_000);

    /// <summary>
    /// The thresholds act as hysteresis, keeping an existing rate at a lower supply than entering
    /// it needs. With a nominal 2,073,600 and a target of 800,000 the supply is about 0.386. At 12
    /// fps it stays at 12, since 0.386 ≥ 0.35. At 8 fps it would need 0.42, so it stays at 8.
    /// </summary>
    internal static int FpsFor(int targetBps, int nominalBps, int currentFps)
    {
        var supply = targetBps / (double)Math.Max(1, nominalBps);
        if (supply >= (currentFps >= MaxFps ? 0.35 : 0.42))
        {
            return MaxFps;
        }
        if (supply >= (currentFps >= 8 ? 0.18 : 0.22))
        {
            return 8;
        }
        return 5;
    }
}
