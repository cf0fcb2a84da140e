/*
 * Wraps a SIPSorcery FFmpeg video endpoint as an H.264-only encoder. Raw frames come in through
 * ExternalVideoSourceRawSample and go under _submitGate into Submit, which asks
 * FFmpegLabEncoderRates to reset the encoder when the frame size changes. Encoded samples come
 * back through OnEndpointEncoded, are converted to Annex B and are passed on to external
 * subscribers. BGRA frames of at least 16x16 are also kept as the last frame, so a key-frame
 * request can re-submit a copy of it. CloseVideo drops that frame and blocks re-submits until
 * StartVideo runs again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Lab H.264 <see cref="ILabH264EncoderEndpoint"/> backed by SIPSorceryMedia.FFmpeg.</summary>
internal sealed class FFmpegLabH264EncoderEndpoint : ILabH264EncoderEndpoint, ILabH264EncoderEndpointWithDiag
{
    public const string BackendName = "ffmpeg-sw-h264";

    private readonly FFmpegVideoEndPoint _endpoint;
    private readonly ILogger? _logger;
    /// <summary>
    /// Subscribers of the public event; the inner endpoint's own event is observed only through
    /// OnEndpointEncoded.
    /// </summary>
    private EncodedSampleDelegate? _externalEncoded;
    /// <summary>
    /// Last stored BGRA frame: the caller's array itself, not a copy. It is read and written only
    /// under _stickyGate, together with the size and duration fields below it.
    /// </summary>
    private byte[]? _lastBgra;
    private int _lastWidth;
    private int _lastHeight;
    private uint _lastDurationMs;
    /// <summary>
    /// Size of the frame most recently passed to the inner endpoint. It is 0x0 until the first
    /// submit, which makes Submit skip the geometry reset for that first frame.
    /// </summary>
    private int _submittedWidth;
    private int _submittedHeight;
    /// <summary>
    /// Counts BGRA frames of at least 16x16 after they have been submitted.
    /// </summary>
    private long _frameSerial;
    /// <summary>
    /// Set by CloseVideo and Dispose and cleared by StartVideo; it is volatile so that re-submit
    /// callbacks running on other threads see the change.
    /// </summary>
    private volatile bool _closed;
    private readonly object _stickyGate = new();
    // Serialises capture submits and key-frame re-submits into the endpoint.
    private readonly object _submitGate = new();

    public LabH264EncoderDiag? Diag { get; set; }

    public FFmpegLabH264EncoderEndpoint(ILogger? logger = null)
    {
        _logger = logger;

        _endpoint = new FFmpegVideoEndPoint((Dictionary<string, string>?)null);

        // Only H.264 formats are accepted, and the default source format uses the shared payload
        // type and fmtp with the 90 kHz RTP video clock.
        _endpoint.RestrictFormats(format => format.Codec == VideoCodecsEnum.H264);

        _endpoint.SetVideoSourceFormat(
            new VideoFormat(
                VideoCodecsEnum.H264,
                LabH264CaptureVideoSource.H264PayloadType,
                90000,
                LabH264CaptureVideoSource.H264FmtpParameters));
        _endpoint.OnVideoSourceEncodedSample += OnEndpointEncoded;
    }

    public event EncodedSampleDelegate OnVideoSourceEncodedSample
    {
        add => _externalEncoded += value;
        remove => _externalEncoded -= value;
    }

    public void SetVideoSourceFormat(VideoFormat videoFormat) =>
        _endpoint.SetVideoSourceFormat(videoFormat);

    public Task StartVideo()
    {
        // Re-open the close gate so key-frame re-submits work again after a restart.
        _closed = false;
        return _endpoint.StartVideo();
    }

    public Task CloseVideo()
    {
        _closed = true;
        lock (_stickyGate)
        {
            _lastBgra = null;
        }
        return _endpoint.CloseVideo();
    }

    public void ExternalVideoSourceRawSample(
        uint durationMilliseconds,
        int width,
        int height,
        byte[] sample,
        VideoPixelFormatsEnum pixelFormat)
    {
        // The same BGRA and 16x16 minimum that TryBuildStickyResubmit checks again before building
        // a re-submit.
        bool isStickyCandidate =
            pixelFormat == VideoPixelFormatsEnum.Bgra && width >= 16 && height >= 16;
        if (isStickyCandidate)
        {
            StoreStickyBgra(sample, width, height, durationMilliseconds);
        }

        lock (_submitGate)
        {
            Submit(durationMilliseconds, width, height, sample, pixelFormat);
        }
        if (isStickyCandidate)
        {
            Interlocked.Increment(ref _frameSerial);
        }
    }

    private void Submit(uint durationMilliseconds, int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat)
    {
        // Example: after 1280x720 frames, a 1920x1080 frame calls ResetForGeometryChange and logs
        // when it returns true. The very first frame only records its size, because
        // _submittedWidth is still 0.
        if (width != _submittedWidth || height != _submittedHeight)
        {
            if (_submittedWidth != 0
                && FFmpegLabEncoderRates.ResetForGeometryChange(_endpoint))
            {
                _logger?.LogInformation(
                    "FFmpeg H.264 encoder reopen for geometry change {OldW}x{OldH} -> {NewW}x{NewH} (IDR).",
                    _submittedWidth,
                    _submittedHeight,
                    width,
                    height);
            }
        }
        // Recorded whether or not a reset happened, so the next frame is compared against this
        // one.
        _submittedWidth = width;
        _submittedHeight = height;
        _endpoint.ExternalVideoSourceRawSample(
            durationMilliseconds,
            width,
            height,
            sample,
            pixelFormat);
    }

    public ApplyRatesResult ApplyRates(Rates rates) =>
        FFmpegLabEncoderRates.ApplyRates(
            _endpoint,
            rates,
            BackendName,
            _logger,
            TrySnapshotGeometry());

    /// <summary>
    /// Passes a callback that re-submits a copy of the stored frame, or null when no usable frame
    /// is held.
    /// </summary>
    public KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason) =>
        FFmpegLabEncoderRates.RequestKeyFrame(_endpoint, reason, _logger, TryBuildStickyResubmit());

    public void ForceKeyFrame() => RequestKeyFrame(KeyFrameReason.Explicit);

    public void Dispose()
    {
        _closed = true;
        // Unhooked before disposal so the inner endpoint no longer calls back into this object.
        _endpoint.OnVideoSourceEncodedSample -= OnEndpointEncoded;
        _endpoint.Dispose();
    }

    private void StoreStickyBgra(byte[] sample, int width, int height, uint durationMilliseconds)
    {
        // The product is checked: one that overflows int throws OverflowException out of
        // ExternalVideoSourceRawSample before the frame is submitted. A buffer shorter than
        // width*height*4 returns early and leaves the previous stored frame in place.
        int need = checked(width * height * 4);
        if (sample.Length < need)
        {
            return;
        }

        lock (_stickyGate)
        {
            _lastBgra = sample;
            _lastWidth = width;
            _lastHeight = height;
            // A zero duration is stored as 1 ms.
            _lastDurationMs = Math.Max(1u, durationMilliseconds);
        }
    }

    private Action? TryBuildStickyResubmit()
    {
        byte[]? bgra;
        int width;
        int height;
        uint duration;
        lock (_stickyGate)
        {
            if (_lastBgra is null || _lastWidth < 16 || _lastHeight < 16)
            {
                return null;
            }

            // The clone is taken now, under the lock, so the callback submits the pixels held at
            // request time even if the caller later reuses its array.
            bgra = (byte[])_lastBgra.Clone();
            width = _lastWidth;
            height = _lastHeight;
            duration = _lastDurationMs;
        }

        return () =>
        {
            // Runs under _submitGate like capture submits, and does nothing once CloseVideo or
            // Dispose has set _closed.
            lock (_submitGate)
            {
                if (_closed)
                {
                    return;
                }
                Submit(duration, width, height, bgra, VideoPixelFormatsEnum.Bgra);
            }
        };
    }

    private void OnEndpointEncoded(uint durationRtpTimestamp, byte[] sample)
    {
        // Counts the sample on the attached diagnostics, if any, before the Annex B conversion and
        // forwarding.
        Diag?.OnEncodedSample();
        byte[] annexB = LabH264AnnexB.EnsureAnnexB(sample);
        _externalEncoded?.Invoke(durationRtpTimestamp, annexB);
    }

    private static EncoderGeometrySnapshot? TrySnapshotGeometry()
    {
        // Geometry comes from the last frame size CaptureSoftScale reports, not from this
        // endpoint's submitted size; when no size is reported yet, ApplyRates receives null.
        if (!CaptureSoftScale.TryGetLastEmittedFrameSize(out int w, out int h))
        {
            return null;
        }

        (int codedW, int codedH) = CaptureSoftScale.ComputeCodedFrameSize(w, h);
        return new EncoderGeometrySnapshot(0, 0, w, h, codedW, codedH);
    }
}
