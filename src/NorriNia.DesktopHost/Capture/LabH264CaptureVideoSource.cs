/*
 * Turns raw BGRA frames from a capture pump into H.264 samples and keeps a still screen sharpening
 * by re-submitting the latest frame for a refinement window. OnPumpFrame submits each frame under
 * _submitGate, stores it and arms a one-shot timer; OnRefineTick then re-submits the frame once
 * per frame interval until the window's tick budget runs out. An IDR seen in the encoder's output
 * sets _idrPending and pulls the next tick forward, and that tick refills the window up to
 * MaxRefineRestartsPerFrame times per captured frame. _gate guards the running, disposed and
 * presence state, and _submitGate guards all refinement state. StartVideoAsync starts the quality
 * controller, pump, presence indicator and encoder in that order; CloseVideoAsync stops refinement
 * first and then tears down the rest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Media;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Capture <see cref="ILabEncodedCaptureVideoSource"/> with a static-frame refinement window.
/// Every captured frame is submitted to the encoder; the latest frame is then re-submitted at the
/// capture frame interval until the refinement window runs out, so a still screen keeps sharpening.
/// An IDR from the encoder restarts the window a bounded number of times.
/// </summary>
internal sealed class LabH264CaptureVideoSource : ILabEncodedCaptureVideoSource
{
    public const string H264FmtpParameters =
        "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f";

    public const int H264PayloadType = 100;

    private readonly ILabRawVideoPump _pump;
    private readonly ICapturePresenceIndicator _presence;
    private readonly ILabH264EncoderEndpoint _encoder;
    private readonly ILogger _logger;
    private readonly MediaQualityController _quality;
    /// <summary>
    /// Guards _running, _disposed and _presenceOk; it is never held while submitting to the
    /// encoder.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serialises submits from the pump and from the refinement timer, and guards _lastFrame,
    /// _refineRemaining and _refineRestarts.
    /// </summary>
    private readonly object _submitGate = new();
    /// <summary>
    /// One-shot timer (period Timeout.Infinite) that each tick re-arms itself while ticks remain.
    /// </summary>
    private readonly Timer _refineTimer;
    private LabRawVideoFrame? _lastFrame;
    private int _refineRemaining;
    private int _refineRestarts;
    /// <summary>
    /// Either 0 or 1. The encoder callback sets it without a lock, and OnRefineTick consumes it
    /// with Interlocked.Exchange.
    /// </summary>
    private int _idrPending;

    /// <summary>
    /// True once a frame has been submitted since the last stop; the encoder-IDR listener only
    /// restarts refinement while such a frame exists. Cleared under _submitGate.
    /// </summary>
    private volatile bool _hasStaticFrame;

    /// <summary>Maximum refinement window restarts triggered by encoder IDRs per captured frame.</summary>
    internal const int MaxRefineRestartsPerFrame = 3;

    /// <summary>Length of the static refinement window after the last captured frame.</summary>
    internal const int RefineWindowMs = 4000;

    private bool _running;
    private bool _disposed;

    public static string BuildOfferFmtp()
    {
        int maxWidth = CaptureSoftScale.EffectiveMaxWidth;
        // Assumes a 16:9 offer size with a floor of 16. Example: an effective max width of 1920
        // gives 1920*9/16 = 1080.
        int maxHeight = Math.Max(16, maxWidth * 9 / 16);
        (int codedW, int codedH) =
            CaptureSoftScale.ComputeCodedFrameSize(maxWidth, maxHeight);
        // Falls back to the uncoded size when ComputeCodedFrameSize reports a non-positive
        // dimension.
        return LabH264LevelSelector.BuildConstrainedBaselineFmtp(
            codedW > 0 ? codedW : maxWidth,
            codedH > 0 ? codedH : maxHeight,
            CaptureSoftScale.TargetFps);
    }

    private static VideoFormat CreateOfferFormat()
    {
        return new VideoFormat(
            VideoCodecsEnum.H264,
            H264PayloadType,
            90000,
            BuildOfferFmtp());
    }

    private static readonly VideoFormat H264OfferFormat = CreateOfferFormat();

    /// <summary>
    /// Derives the initial delay before the first re-submit, the refinement tick interval and the
    /// number of ticks per window from the capture frame rate.
    /// </summary>
    internal static (int InitialFreezeDelayMs, int StaticWindowTimerMs, int RemainingTicksPerWindow)
        RefineSchedule(int fps)
    {
        // fps is clamped to 1..30. At 30 fps: frameMs 33, initial delay max(150, 49) = 150, tick
        // 33 ms, 4000/33 = 121 ticks. At 0 fps (clamped to 1): frameMs 1000, initial delay 1500, 4
        // ticks. At 60 fps the results are the same as at 30.
        int frameMs = 1000 / Math.Clamp(fps, 1, 30);
        int initialFreezeMs = Math.Max(150, frameMs * 3 / 2);
        int staticWindowTimerMs = frameMs;
        int remainingTicksPerWindow = Math.Max(1, RefineWindowMs / frameMs);
        return (initialFreezeMs, staticWindowTimerMs, remainingTicksPerWindow);
    }

    public LabH264CaptureVideoSource(
        ILabRawVideoPump pump,
        ILogger logger,
        ICapturePresenceIndicator? presenceIndicator = null,
        string? ffmpegPath = null)
        : this(pump, logger, CreateProductionEncoder(logger, ffmpegPath), presenceIndicator)
    {
    }

    internal LabH264CaptureVideoSource(
        ILabRawVideoPump pump,
        ILogger logger,
        ILabH264EncoderEndpoint encoder,
        ICapturePresenceIndicator? presenceIndicator = null)
    {
        _pump = pump ?? throw new ArgumentNullException(nameof(pump));
        _logger = logger;
        _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
        _presence = presenceIndicator ?? NoOpCapturePresenceIndicator.Instance;
        _quality = new MediaQualityController(LabVideoCodecKind.H264, logger);
        // Created stopped; OnPumpFrame and OnEncoderSample arm it.
        _refineTimer = new Timer(OnRefineTick, state: null, Timeout.Infinite, Timeout.Infinite);

        _encoder.OnVideoSourceEncodedSample += OnEncoderSample;
        _pump.FrameArrived += OnPumpFrame;
    }

    public event EncodedSampleDelegate OnVideoSourceEncodedSample
    {
        add => _encoder.OnVideoSourceEncodedSample += value;
        remove => _encoder.OnVideoSourceEncodedSample -= value;
    }

    /// <summary>
    /// Prefers the backend name reported by the encoder's diagnostics, then the FFmpeg backend
    /// name, then the generic "h264".
    /// </summary>
    internal string EncoderBackendWire =>
        (_encoder as ILabH264EncoderEndpointWithDiag)?.Diag?.BackendWire
            ?? (_encoder is FFmpegLabH264EncoderEndpoint
                ? FFmpegLabH264EncoderEndpoint.BackendName
                : "h264");

    public List<VideoFormat> GetVideoSourceFormats()
    {
        return [CreateOfferFormat()];
    }

    public void SetVideoSourceFormat(VideoFormat videoFormat)
    {
        _encoder.SetVideoSourceFormat(videoFormat);
    }

    public ApplyRatesResult ApplyRates(Rates rates) => _encoder.ApplyRates(rates);

    public KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason) =>
        _encoder.RequestKeyFrame(reason);

    public void OnNetworkFeedback(NetworkFeedbackSample sample)
    {
        lock (_gate)
        {
            // Feedback is dropped while stopped or disposed, and it is handed to the quality
            // controller outside the lock.
            if (!_running || _disposed)
            {
                return;
            }
        }

        _quality.OnNetworkFeedback(this, sample);
    }

    /// <summary>Quality tier controller owned by this source.</summary>
    internal MediaQualityController Quality => _quality;

    public async Task<bool> StartVideoAsync()
    {
        ThrowIfDisposed();

        lock (_gate)
        {
            // _presenceOk is only assigned once a start has finished, so a call that arrives while
            // another start is still running returns false.
            if (_running)
            {
                return _presenceOk;
            }

            _running = true;
        }

        _quality.Activate();

        bool presenceOk = false;
        try
        {
            await _pump.StartAsync().ConfigureAwait(false);

            try
            {
                // A failed or throwing presence indicator does not stop the start; its result
                // becomes the return value, which tells the caller whether the indicator is
                // showing.
                presenceOk = _presence.Show();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Capture presence indicator Show threw.");
                presenceOk = false;
            }

            if (!presenceOk)
            {
                _logger.LogWarning(
                    "Capture presence indicator not shown; input must stay disarmed.");
            }

            await _encoder.StartVideo().ConfigureAwait(false);
            try
            {
                // Asks for a key frame right after the encoder starts; a failure here is logged at
                // debug level and does not fail the start.
                _encoder.ForceKeyFrame();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Lab H.264 ForceKeyFrame after StartVideo threw.");
            }

            lock (_gate)
            {
                _presenceOk = presenceOk;
            }

            _logger.LogInformation(
                "Lab H.264 capture video source started presenceOk={PresenceOk}.", presenceOk);
            return presenceOk;
        }
        catch (Exception)
        {
            // Any failure rolls the state back to stopped, makes best-effort Hide and pump stop
            // calls, and rethrows the original exception.
            lock (_gate)
            {
                _running = false;
                _presenceOk = false;
            }

            try
            {
                _presence.Hide();
            }
            catch
            {
            }

            try
            {
                await _pump.StopAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }
    }

    public async Task CloseVideoAsync()
    {
        lock (_gate)
        {
            if (!_running)
            {
                return;
            }

            _running = false;
            _presenceOk = false;
        }

        // Refinement is stopped first so the timer cannot re-submit frames while the pump and
        // encoder shut down. After that, each step's exceptions are logged and swallowed so the
        // later steps still run.
        StopRefinement();

        try
        {
            _presence.Hide();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Capture presence indicator Hide threw.");
        }

        try
        {
            await _pump.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lab capture pump stop threw.");
        }

        try
        {
            await _encoder.CloseVideo().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lab H.264 encoder close threw.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseVideoAsync().ConfigureAwait(false);
        // Passing false leaves the pump for the awaited DisposeAsync below instead of blocking on
        // it.
        DisposeCore(disposePumpSynchronously: false);
        try
        {
            await _pump.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        try
        {
            // Blocks on the async close; any exception is swallowed so disposal always continues.
            CloseVideoAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }

        DisposeCore(disposePumpSynchronously: true);
        GC.SuppressFinalize(this);
    }

    private void DisposeCore(bool disposePumpSynchronously)
    {
        // Idempotent: only the first call past this check releases resources.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Handlers are removed before the timer is disposed, so pump frames and encoder IDRs can
        // no longer re-arm it.
        _pump.FrameArrived -= OnPumpFrame;
        _encoder.OnVideoSourceEncodedSample -= OnEncoderSample;
        StopRefinement();
        _refineTimer.Dispose();

        try
        {
            _presence.Hide();
            _presence.Dispose();
        }
        catch
        {
        }

        try
        {
            _encoder.Dispose();
        }
        catch
        {
        }

        if (disposePumpSynchronously)
        {
            try
            {
                _pump.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }
    }

    private void OnPumpFrame(LabRawVideoFrame frame)
    {
        lock (_gate)
        {
            if (!_running || _disposed)
            {
                return;
            }

            // Rate control is reported as unsupported when the encoder is the FFmpeg endpoint.
            _quality.TryApplyCurrentTier(
                this,
                encoderRateControlSupported: _encoder is not FFmpegLabH264EncoderEndpoint);
        }

        long pumpSeq = Interlocked.Increment(ref _pumpFrames);
        // Logs the first frame and every 60th frame after it.
        if (pumpSeq == 1 || pumpSeq % 60 == 0)
        {
            _logger.LogDebug(
                "Lab H.264 raw frame to encoder count={Count} {Width}x{Height}.",
                pumpSeq,
                frame.Width,
                frame.Height);
        }

        (int initialFreezeDelayMs, int staticWindowTimerMs, int remainingTicksPerWindow) =
            RefineSchedule(CaptureSoftScale.TargetFps);

        lock (_submitGate)
        {
            // Each captured frame starts a fresh window: the full tick budget, zero restarts, no
            // pending IDR, and the first re-submit after the longer initial delay.
            SubmitLocked(frame);
            _lastFrame = frame;
            _hasStaticFrame = true;
            _refineRemaining = remainingTicksPerWindow;
            _refineRestarts = 0;
            Volatile.Write(ref _idrPending, 0);
            _refineTimer.Change(initialFreezeDelayMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// When the encoder emits an IDR while a frame is held, mark it and schedule the next refinement
    /// tick; the tick restarts the window, bounded by <see cref="MaxRefineRestartsPerFrame"/>.
    /// </summary>
    private void OnEncoderSample(uint durationRtpUnits, byte[] sample)
    {
        // IDRs are ignored while no frame is held, for example after StopRefinement.
        if (!_hasStaticFrame || !MediaAccessUnitHints.LooksLikeH264Idr(sample))
        {
            return;
        }

        Volatile.Write(ref _idrPending, 1);
        try
        {
            (int _, int staticWindowTimerMs, int _) = RefineSchedule(CaptureSoftScale.TargetFps);
            // Replaces any pending schedule, including the initial delay, so the restart happens
            // on the next frame interval. A timer that is already disposed is ignored.
            _refineTimer.Change(staticWindowTimerMs, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Submits a captured frame to the encoder; failures are logged and swallowed.</summary>
    private void SubmitLocked(LabRawVideoFrame frame)
    {
        try
        {
            _encoder.ExternalVideoSourceRawSample(
                frame.DurationMilliseconds,
                frame.Width,
                frame.Height,
                frame.Bgra,
                VideoPixelFormatsEnum.Bgra);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Lab H.264 ExternalVideoSourceRawSample threw.");
        }
    }

    private void OnRefineTick(object? state)
    {
        lock (_gate)
        {
            if (!_running || _disposed)
            {
                return;
            }
        }

        lock (_submitGate)
        {
            if (_lastFrame is not { } frame)
            {
                return;
            }

            // The pending flag is consumed even when no restarts remain. Example at 30 fps: an IDR
            // after 100 ticks refills the budget to 121, at most 3 times per captured frame.
            if (Interlocked.Exchange(ref _idrPending, 0) == 1
                && _refineRestarts < MaxRefineRestartsPerFrame)
            {
                _refineRestarts++;
                _refineRemaining =
                    RefineSchedule(CaptureSoftScale.TargetFps).RemainingTicksPerWindow;
            }

            // An empty budget ends refinement without re-arming; only a new frame or an IDR
            // restart arms the timer again.
            if (_refineRemaining <= 0)
            {
                return;
            }

            _refineRemaining--;
            SubmitLocked(frame);

            // The tick that uses the last of the budget submits but does not re-arm.
            if (_refineRemaining > 0)
            {
                _refineTimer.Change(
                    RefineSchedule(CaptureSoftScale.TargetFps).StaticWindowTimerMs,
                    Timeout.Infinite);
            }
        }
    }

    private void StopRefinement()
    {
        lock (_submitGate)
        {
            // Clearing _hasStaticFrame and _lastFrame makes later IDRs and any tick already queued
            // return without submitting.
            _refineRemaining = 0;
            _hasStaticFrame = false;
            _lastFrame = null;
            try
            {
                _refineTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private void ThrowIfDisposed()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }
    }

    private bool _presenceOk;
    /// <summary>
    /// Frames received from the pump while running, used only to pace the debug log.
    /// </summary>
    private long _pumpFrames;

    private static ILabH264EncoderEndpoint CreateProductionEncoder(ILogger logger, string? ffmpegPath)
    {
        return LabH264EncoderFactory.Create(logger, ffmpegPath);
    }
}
