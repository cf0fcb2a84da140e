/*
 * Wraps a Windows Media Foundation hardware H.264 encoder MFT: captured BGRA frames are converted
 * to NV12, submitted to the transform, and the encoded output is raised as Annex B payloads
 * through OnVideoSourceEncodedSample. CreateInitialized starts Media Foundation, activates the
 * first hardware encoder that can be created, and sets its types and CodecAPI options. For
 * asynchronous MFTs it then runs a loop of BeginGetEvent and EndGetEvent callbacks, whose
 * NeedInput and HaveOutput events drive input submission and output pulls; synchronous MFTs are
 * fed and drained inline on the caller's thread. Mutable state is guarded by _gate. Calls that
 * start event requests and the raising of encoded samples happen outside the lock, and a
 * pending-arm flag carries re-arm requests out of locked sections. Size changes, stream-change
 * events and MF failures reconfigure or recreate the transform, and repeated failure marks the
 * endpoint fatal so it stops accepting frames.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SharpDX;
using SharpDX.MediaFoundation;
using SIPSorceryMedia.Abstractions;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Hardware H.264 encoder MFT (async-first). NV12 input, Annex B output.
/// </summary>
internal sealed partial class MfHwLabH264EncoderEndpoint : ILabH264EncoderEndpoint, IDisposable, ILabH264EncoderEndpointWithDiag
{
    /// <summary>
    /// Subtype GUIDs built from FourCC codes; they are matched against media types when setting the
    /// encoder's output (H.264) and input (NV12) types.
    /// </summary>
    private static readonly Guid MfVideoFormatH264 = VideoFormatGuids.FromFourCC(new SharpDX.Multimedia.FourCC("H264"));
    private static readonly Guid MfVideoFormatNv12 = VideoFormatGuids.FromFourCC(new SharpDX.Multimedia.FourCC("NV12"));

    /// <summary>
    /// Size used only for the first configuration at startup; the first real sample with a
    /// different size triggers ReconfigureForSizeLocked.
    /// </summary>
    private const int ProvisionalWidth = 1920;
    private const int ProvisionalHeight = 1080;
    /// <summary>
    /// Fallback bitrate in bits per second; the constructor replaces it with the current soft-scale
    /// tier's value before any configuration.
    /// </summary>
    private const int DefaultTargetBitrate = 2_500_000;
    /// <summary>
    /// Frame rates are packed as _frameRateNum over this denominator, so a rate of 12 becomes the
    /// ratio 12/1.
    /// </summary>
    private const int FrameRateDen = 1;
    /// <summary>
    /// Upper bound on each coded side and on each enqueued visible side; ConfigureTypes throws
    /// above it, and EnqueueBgraLocked counts a failure and drops the frame.
    /// </summary>
    private const int AbsoluteMaxDimension = 3840;
    /// <summary>
    /// Cap of 8,388,608 bytes on a single encoded output buffer; ReadSampleAnnexB returns null
    /// above it rather than allocating.
    /// </summary>
    private const int MaxAnnexBBytes = 8 * 1024 * 1024;

    /// <summary>
    /// HRESULTs compared with SharpDXException.ResultCode.Code; MfENotAccepting is treated as
    /// backpressure rather than as an encode failure.
    /// </summary>
    private const int MfENotAccepting = unchecked((int)0xC00D36B5);
    private const int MfETransformNeedMoreInput = unchecked((int)0xC00D6D72);
    private const int MfETransformStreamChange = unchecked((int)0xC00D6D60);

    /// <summary>
    /// Attribute keys read from and written to the transform's attribute store by
    /// UnlockAsyncTransformIfNeeded.
    /// </summary>
    private static readonly Guid MfTransformAsync = new("f81a699a-649a-497d-8c73-29f8fed422ea");
    private static readonly Guid MfTransformAsyncUnlock = new("e0071b6a-d49e-4b2d-a1c2-2a761f0e53c7");

    private readonly ILogger _logger;
    /// <summary>
    /// Single lock for all mutable fields; MF calls that begin event requests and the raising of
    /// OnVideoSourceEncodedSample are kept outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Bounded input queue of two frames, plus the credit, generation, phase and recreate-attempt
    /// bookkeeping the async path consults; when it is full, enqueuing drops the oldest frame and
    /// reports that through an out flag.
    /// </summary>
    private readonly MfHwAsyncMftPump _pump = new(capacity: 2);
    /// <summary>
    /// Tracks outstanding BeginGetEvent requests. It decides when event resources may be released
    /// and when a new request may be armed, and Dispose waits on it to become balanced.
    /// </summary>
    private readonly MfHwAsyncEventLifetime _eventLifetime = new();

    private Transform? _transform;
    private MediaEventGenerator? _eventGenerator;
    /// <summary>
    /// Generator on which the outstanding BeginGetEvent was issued, so the callback can call
    /// EndGetEvent on that same object even if _eventGenerator has since been replaced; cleared
    /// once no request is outstanding.
    /// </summary>
    private MediaEventGenerator? _pendingEndGenerator;
    private MfAsyncEventCallback? _eventCallback;
    /// <summary>
    /// Raw ICodecAPI pointer holding one COM reference; IntPtr.Zero means the query failed, which
    /// ApplyRates and RequestKeyFrame report as unsupported.
    /// </summary>
    private IntPtr _codecApi = IntPtr.Zero;
    private bool _mfStarted;
    private bool _configured;
    private bool _started;
    private bool _disposed;
    private bool _isAsync;
    private bool _eventPumpArmed;

    /// <summary>
    /// Visible size is the caller's frame size, while _width and _height hold the coded size chosen
    /// by ConfigureTypes, which can be larger.
    /// </summary>
    private int _visibleWidth;
    private int _visibleHeight;
    private int _width;
    private int _height;
    private int _frameRateNum = 12;
    private int _targetBitrate = DefaultTargetBitrate;
    /// <summary>
    /// Running presentation time in 100-nanosecond units; each created sample advances it by its
    /// duration, and ConfigureTypes resets it to zero.
    /// </summary>
    private long _sampleTimeHns;
    private long _encodedSamples;
    private long _encodeFailures;
    /// <summary>
    /// Reusable NV12 buffer sized for the coded frame (width * height * 3 / 2), reallocated on each
    /// configuration.
    /// </summary>
    private byte[]? _nv12Scratch;
    /// <summary>
    /// Last accepted BGRA frame, kept so RequestKeyFrame can resubmit it at once instead of waiting
    /// for the next capture.
    /// </summary>
    private byte[]? _lastBgra;
    private int _lastBgraWidth;
    private int _lastBgraHeight;
    /// <summary>
    /// Sticky request for an IDR on the next submitted frame; set by RequestKeyFrame,
    /// EnsureStreamingLocked and recreate, and consumed when a frame is taken for encoding.
    /// </summary>
    private bool _forceKeyFrame;
    private bool _outputProvidesSamples;
    /// <summary>
    /// Set while _gate is held when a recreate needs a new BeginGetEvent;
    /// FlushPendingArmOutsideGate consumes it after the lock is released.
    /// </summary>
    private bool _pendingArmOutsideGate;

    /// <summary>
    /// Media Foundation enumeration entry point; it returns a CoTaskMem-allocated array of
    /// IActivate pointers that the caller must release and free, which ActivateHardwareH264Encoder
    /// does.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFTEnumEx", ExactSpelling = true)]
    private static extern int MftEnumEx(
        ref Guid guidCategory,
        uint flags,
        IntPtr pInputType,
        ref MftRegisterTypeInfo pOutputType,
        out IntPtr pppActivate,
        out int pcMftActivate);

    /// <summary>
    /// Private because construction is only completed through CreateInitialized.
    /// </summary>
    private MfHwLabH264EncoderEndpoint(ILogger logger)
    {
        _logger = logger;
        // Bitrate and frame rate come from the capture soft-scale policy; the rate is clamped to
        // 1..60, so a policy value of 90 becomes 60.
        _targetBitrate = CaptureSoftScale.CurrentTier.H264BitrateBps;
        _frameRateNum = Math.Clamp(CaptureSoftScale.TargetFps, 1, 60);
    }

    public LabH264EncoderDiag? Diag { get; set; }

    public event EncodedSampleDelegate? OnVideoSourceEncodedSample;

    /// <summary>
    /// Builds the endpoint and initializes Media Foundation at the provisional size. On any failure
    /// it disposes the partly built instance, which shuts Media Foundation down and releases a
    /// transform that may already have been activated, and then rethrows.
    /// </summary>
    public static MfHwLabH264EncoderEndpoint CreateInitialized(ILogger logger)
    {
        var endpoint = new MfHwLabH264EncoderEndpoint(logger);
        try
        {
            endpoint.InitializePlatform(ProvisionalWidth, ProvisionalHeight);
            return endpoint;
        }
        catch
        {
            endpoint.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Intentionally empty: geometry is taken from each raw sample's width and height instead.
    /// </summary>
    public void SetVideoSourceFormat(VideoFormat videoFormat)
    {
    }

    /// <summary>
    /// Marks the endpoint as started so raw samples are accepted; for an async, configured
    /// transform it also sends the begin-streaming messages and forces a keyframe.
    /// </summary>
    public Task StartVideo()
    {
        ThrowIfDisposed();
        lock (_gate)
        {
            _started = true;
            if (_isAsync && _configured)
            {
                EnsureStreamingLocked();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does not check for disposal. For async transforms it requests a drain and ends the stream; a
    /// later StartVideo begins streaming again.
    /// </summary>
    public Task CloseVideo()
    {
        lock (_gate)
        {
            _started = false;
            if (_isAsync)
            {
                StopStreamingLocked(drain: true);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Entry point for each captured frame. Null or non-positive input is ignored before taking the
    /// lock, and frames are dropped without counting while the endpoint is disposed, not started,
    /// without a transform or while the pump is not accepting. Encoded output is collected inside
    /// the lock and raised only after it is released.
    /// </summary>
    public void ExternalVideoSourceRawSample(
        uint durationMilliseconds,
        int width,
        int height,
        byte[] sample,
        VideoPixelFormatsEnum pixelFormat)
    {
        if (sample is null || width <= 0 || height <= 0)
        {
            return;
        }

        List<(uint Timestamp, byte[] Payload)>? emit = null;
        lock (_gate)
        {
            if (_disposed || !_started || _transform is null || !_pump.IsAccepting)
            {
                return;
            }

            try
            {
                // A size change reconfigures before the pixel format is checked, so the coded
                // geometry always follows the latest sample size.
                if (!_configured || _visibleWidth != width || _visibleHeight != height)
                {
                    ReconfigureForSizeLocked(width, height);
                }

                if (pixelFormat != VideoPixelFormatsEnum.Bgra)
                {
                    _logger.LogWarning(
                        "Lab H.264 encoder=mfhw rejected pixelFormat={PixelFormat} (BGRA required).",
                        pixelFormat);
                    OnEncodeFailureLocked();
                    return;
                }

                // Checked multiplication turns an overflowing size into an exception caught below;
                // for 1920x1080 the minimum is 8,294,400 bytes.
                var minLen = checked(width * height * 4);
                if (sample.Length < minLen)
                {
                    OnEncodeFailureLocked();
                    return;
                }

                // The keyframe request is consumed here whichever path runs, so one request forces
                // only one frame.
                var forceNext = _forceKeyFrame;
                _forceKeyFrame = false;

                // Async transforms queue the frame and submit only as input credits allow; sync
                // transforms encode and drain on this thread into emit.
                if (_isAsync)
                {
                    EnqueueBgraLocked(sample, width, height, durationMilliseconds, forceNext);
                    FeedInputsWhileCreditsLocked();
                }
                else
                {
                    EncodeBgraFrameLocked(sample, width, height, durationMilliseconds, forceNext, ref emit);
                }

                // Stores the caller's array reference without copying, for RequestKeyFrame to
                // resubmit later.
                _lastBgra = sample;
                _lastBgraWidth = width;
                _lastBgraHeight = height;
            }
            catch (SharpDXException ex)
            {
                // MF errors go through HandleMfExceptionLocked, which ignores backpressure and
                // otherwise counts a failure and attempts recovery.
                HandleMfExceptionLocked(ex, "encode");
            }
            catch (Exception ex)
            {
                OnEncodeFailureLocked();
                _logger.LogWarning(ex, "Lab H.264 encoder=mfhw encode failure (counters only).");
                TryRecoverOrFatalLocked("encode-unhandled");
            }
        }

        // Raised outside _gate so subscriber handlers never run under the encoder lock; any re-arm
        // queued by a recovery is then issued.
        PublishEncoded(emit);
        FlushPendingArmOutsideGate();
    }

    /// <summary>
    /// Teardown happens in two locked phases. The first stops accepting work and starts event
    /// shutdown; the second runs after outstanding event callbacks have had up to two seconds to
    /// complete and releases the event objects, the transform and Media Foundation. A second call
    /// returns immediately.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _started = false;
            _eventPumpArmed = false;
            _eventLifetime.BeginShutdown();
            _pump.Stop();
        }

        // Outside _gate: drain completes EndGetEvent -> zero -> unparks.
        _eventLifetime.WaitBalanced(TimeSpan.FromSeconds(2));

        lock (_gate)
        {
            ReleaseEventPumpResourcesLocked();
            DisposeTransformLocked();
            if (_mfStarted)
            {
                try
                {
                    // Balances the Startup in InitializePlatform; it runs only if that Startup
                    // succeeded.
                    MediaManager.Shutdown();
                }
                catch (SharpDXException)
                {
                    // Best-effort MF shutdown on exit.
                }

                _mfStarted = false;
            }

            _eventLifetime.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs before the instance is published, so the startup steps run without _gate; only
    /// event-pump attachment and streaming start take the lock. _mfStarted is set right after
    /// Startup so a later failure still lets Dispose shut Media Foundation down.
    /// </summary>
    private void InitializePlatform(int width, int height)
    {
        MediaManager.Startup(fullStartup: true);
        _mfStarted = true;

        _transform = ActivateHardwareH264Encoder()
            ?? throw new InvalidOperationException("No Media Foundation hardware H.264 encoder MFT found (MfHw).");

        // Must run before types are set, because an async MFT that has not been unlocked cannot be
        // used.
        _isAsync = UnlockAsyncTransformIfNeeded(_transform);

        ConfigureTypes(width, height);

        var shouldArmOutsideGate = false;
        if (_isAsync)
        {
            lock (_gate)
            {
                AttachEventPumpObjectsLocked();
                EnsureStreamingLocked();
                shouldArmOutsideGate = _eventPumpArmed;
            }

            // BeginGetEvent is issued after leaving the lock because the event callback itself
            // takes _gate.
            if (shouldArmOutsideGate)
            {
                ArmBeginGetEventOutsideGate();
            }
        }

        _logger.LogInformation(
            "Lab H.264 encoder=mfhw MFT activated provisional={Width}x{Height} async={Async}",
            width,
            height,
            _isAsync);
    }

    /// <summary>
    /// Reads the async attribute, accepting int, uint, bool or any convertible value, and unlocks
    /// the transform when it is nonzero. A missing or unreadable attribute counts as synchronous,
    /// and any other MF failure returns false, so the caller then treats the MFT as synchronous.
    /// </summary>
    private static bool UnlockAsyncTransformIfNeeded(Transform transform)
    {
        try
        {
            var attributes = transform.Attributes;
            var async = false;
            try
            {
                var value = attributes.Get(MfTransformAsync);
                async = value switch
                {
                    int i => i != 0,
                    uint u => u != 0,
                    bool b => b,
                    _ => Convert.ToInt32(value) != 0,
                };
            }
            catch (SharpDXException)
            {
                // Attribute missing on some MFTs.
            }
            catch (InvalidCastException)
            {
                // Non-convertible attribute values.
            }

            if (async)
            {
                attributes.Set(MfTransformAsyncUnlock, 1);
            }

            return async;
        }
        catch (SharpDXException)
        {
            return false;
        }
    }

    /// <summary>
    /// Enumerates hardware encoders that output H.264 and returns the first one whose activation
    /// succeeds. It returns null when enumeration fails or finds nothing, and throws with the last
    /// error when every candidate failed to activate.
    /// </summary>
    private static Transform? ActivateHardwareH264Encoder()
    {
        var category = TransformCategoryGuids.VideoEncoder;
        var outputType = new MftRegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = MfVideoFormatH264,
        };

        // MFT_ENUM_FLAG_HARDWARE (0x04) | MFT_ENUM_FLAG_SORTANDFILTER (0x40)
        var hr = MftEnumEx(ref category, 0x04u | 0x40u, IntPtr.Zero, ref outputType, out var activatePtr, out var count);
        // The array is freed even when the call reports an error or a zero count, so no allocation
        // is left behind on the early return.
        if (hr < 0 || activatePtr == IntPtr.Zero || count == 0)
        {
            if (activatePtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(activatePtr);
            }

            return null;
        }

        Exception? lastError = null;
        try
        {
            for (var i = 0; i < count; i++)
            {
                var candidate = Marshal.ReadIntPtr(activatePtr, i * IntPtr.Size);
                if (candidate == IntPtr.Zero)
                {
                    continue;
                }

                // The slot is zeroed before wrapping because the Activate wrapper now owns that
                // reference; otherwise the finally loop would release it a second time.
                Marshal.WriteIntPtr(activatePtr, i * IntPtr.Size, IntPtr.Zero);
                using var activate = new Activate(candidate);
                try
                {
                    // Returning here still runs the finally block, which releases the candidates
                    // not yet visited and frees the array.
                    return activate.ActivateObject<Transform>();
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
        }
        finally
        {
            // Releases every slot still holding a pointer, meaning entries after the returned one
            // or any left untouched, and then frees the array itself.
            for (var i = 0; i < count; i++)
            {
                var candidate = Marshal.ReadIntPtr(activatePtr, i * IntPtr.Size);
                if (candidate != IntPtr.Zero)
                {
                    Marshal.Release(candidate);
                }
            }

            Marshal.FreeCoTaskMem(activatePtr);
        }

        if (lastError is not null)
        {
            throw new InvalidOperationException("Hardware H.264 encoder MFT activate failed for all candidates.", lastError);
        }

        return null;
    }

    /// <summary>
    /// Sets CodecAPI options, then the H.264 output type, then the NV12 input type, at a coded size
    /// derived from the visible size. On success it records both sizes, resets sample time and
    /// reallocates the NV12 scratch buffer. Throws when the coded size exceeds policy or neither
    /// type can be set.
    /// </summary>
    private void ConfigureTypes(int width, int height)
    {
        if (_transform is null)
        {
            throw new InvalidOperationException("MF transform not activated.");
        }

        // Encoded output size from policy (NVENC-friendly). NV12 upload packs visible BGRA at top-left;
        // extra coded rows/columns are edge-replicated, not solid gray letterbox.
        var visW = width;
        var visH = height;
        var codedSize = CaptureSoftScale.ComputeCodedFrameSize(visW, visH);
        width = codedSize.Width;
        height = codedSize.Height;
        // Fallback when policy returns a tiny size: each visible side is rounded up to even and
        // raised to at least 16, so a visible 35x9 becomes 36x16.
        if (width < 16 || height < 16)
        {
            width = Math.Max(16, visW + (visW & 1));
            height = Math.Max(16, visH + (visH & 1));
        }

        if (width > AbsoluteMaxDimension || height > AbsoluteMaxDimension)
        {
            throw new InvalidOperationException(
                $"MfHw frame size out of policy: visible={visW}x{visH} coded={width}x{height} " +
                $"(max {AbsoluteMaxDimension}x{AbsoluteMaxDimension}).");
        }

        TryConfigureCodecApi(_transform);

        using (var outputType = new MediaType())
        {
            outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outputType.Set(MediaTypeAttributeKeys.Subtype, MfVideoFormatH264);
            outputType.Set(MediaTypeAttributeKeys.AvgBitrate, _targetBitrate);
            outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
            // Frame size packs width into the upper 32 bits and height into the lower 32, for
            // example 1920 and 1080 become (1920 << 32) | 1080.
            outputType.Set(MediaTypeAttributeKeys.FrameSize, PackSize(width, height));
            outputType.Set(MediaTypeAttributeKeys.FrameRate, PackRatio(_frameRateNum, FrameRateDen));
            // The level is chosen from coded size and frame rate, so a reconfiguration after a
            // size or rate change can select a different level.
            var levelIdc = LabH264LevelSelector.SelectLevelIdc(width, height, _frameRateNum);
            outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 256);
            outputType.Set(MediaTypeAttributeKeys.Mpeg2Level, LabH264LevelSelector.ToMpeg2LevelToken(levelIdc));
            try
            {
                _transform.SetOutputType(0, outputType, 0);
            }
            catch (SharpDXException)
            {
                // Some MFTs reject the first profile; retry with Baseline (66).
                outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66);
                try
                {
                    _transform.SetOutputType(0, outputType, 0);
                }
                catch (SharpDXException ex)
                {
                    throw new InvalidOperationException("MfHw SetOutputType H.264 failed.", ex);
                }
            }

            // Prefers one of the MFT's own NV12 input types, with size and rate overwritten; only
            // if none is accepted is a new NV12 type built from scratch.
            if (!TrySetNv12InputFromAvailableTypes(_transform, width, height))
            {
                using var inputType = new MediaType();
                inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                inputType.Set(MediaTypeAttributeKeys.Subtype, MfVideoFormatNv12);
                inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
                inputType.Set(MediaTypeAttributeKeys.FrameSize, PackSize(width, height));
                inputType.Set(MediaTypeAttributeKeys.FrameRate, PackRatio(_frameRateNum, FrameRateDen));
                inputType.Set(MediaTypeAttributeKeys.AvgBitrate, width * height * 12);

                try
                {
                    _transform.SetInputType(0, inputType, 0);
                }
                catch (SharpDXException ex)
                {
                    throw new InvalidOperationException("MfHw SetInputType NV12 failed.", ex);
                }
            }

            _transform.GetOutputStreamInfo(0, out var outInfo);
            // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
            _outputProvidesSamples = (outInfo.DwFlags & 0x100) != 0;

            _visibleWidth = visW;
            _visibleHeight = visH;
            _width = width;
            _height = height;
            _configured = true;
            _sampleTimeHns = 0;
            // For a coded 1920x1080 frame this is 2,073,600 luma bytes plus 1,036,800 interleaved
            // chroma bytes, 3,110,400 in total.
            _nv12Scratch = new byte[checked(width * height * 3) / 2];

            _logger.LogInformation(
                "MfHw types configured visible={VisW}x{VisH} coded={CodW}x{CodH}",
                visW,
                visH,
                width,
                height);
        }
    }

    /// <summary>
    /// Walks the MFT's available input types by index until enumeration throws or returns null,
    /// returning false in both cases. Non-NV12 entries and NV12 entries the transform rejects are
    /// skipped.
    /// </summary>
    private bool TrySetNv12InputFromAvailableTypes(Transform transform, int width, int height)
    {
        for (var t = 0; ; t++)
        {
            MediaType? candidate = null;
            try
            {
                transform.GetInputAvailableType(0, t, out candidate);
            }
            catch (SharpDXException)
            {
                return false;
            }

            if (candidate is null)
            {
                return false;
            }

            using (candidate)
            {
                try
                {
                    if (candidate.Get(MediaTypeAttributeKeys.Subtype) != MfVideoFormatNv12)
                    {
                        continue;
                    }

                    candidate.Set(MediaTypeAttributeKeys.FrameSize, PackSize(width, height));
                    candidate.Set(MediaTypeAttributeKeys.FrameRate, PackRatio(_frameRateNum, FrameRateDen));
                    candidate.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
                    transform.SetInputType(0, candidate, 0);
                    return true;
                }
                catch (SharpDXException)
                {
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Releases any earlier ICodecAPI reference first so that repeated configuration does not leak
    /// one. Every setting is applied best effort and the individual results are ignored; the
    /// read-back of the mean bitrate is only logged.
    /// </summary>
    private void TryConfigureCodecApi(Transform transform)
    {
        ReleaseCodecApi();
        if (!MfCodecApi.TryQuery(transform.NativePointer, out _codecApi))
        {
            _logger.LogWarning("MfHw ICodecAPI QueryInterface failed; rates/keyframes may be unsupported.");
            return;
        }

        _ = MfCodecApi.TrySetBool(_codecApi, MfCodecApi.AvLowLatencyMode, true);
        _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncMPVDefaultBPictureCount, 0);
        _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncCommonRateControlMode, (uint)MfCodecApi.ERateControlMode.Cbr);
        _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, (uint)_targetBitrate);
        TrySetBufferLocked();
        // The GOP size is counted in frames; at 12 fps, 60 frames gives an IDR roughly every five
        // seconds unless one is forced sooner.
        _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncMPVGOPSize, 60);
        _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncH264CABACEnable, 0);

        if (MfCodecApi.TryGetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, out var readBack))
        {
            _logger.LogInformation(
                "MfHw CodecAPI MeanBitRate applied={Applied} readback={ReadBack} fps={Fps}",
                _targetBitrate,
                readBack,
                _frameRateNum);
        }
        else
        {
            _logger.LogInformation("MfHw CodecAPI configured targetBps={Bps} fps={Fps} (no MeanBitRate readback)", _targetBitrate, _frameRateNum);
        }
    }

    /// <summary>
    /// Sets the rate-control buffer to one second of the target bitrate, with a floor of 64,000
    /// bits; at 2,500,000 bps the buffer is 2,500,000.
    /// </summary>
    private void TrySetBufferLocked()
    {
        _ = MfCodecApi.TrySetUInt32(
            _codecApi,
            MfCodecApi.AvEncCommonBufferSize,
            (uint)Math.Max(64_000, _targetBitrate * 1.0));
    }

    /// <summary>Runtime MF rate domain. MeanBitRate: try SetValue even when GetValue is write-only; verify only when get succeeds.</summary>
    public ApplyRatesResult ApplyRates(Rates rates)
    {
        // Rejects targets under 100 kbps or under 1 fps before touching any state.
        if (rates.TargetBps < 100_000 || rates.TargetFps < 1)
        {
            return new ApplyRatesResult(ApplyStatus.Failed, null, $"invalid-rates bps={rates.TargetBps} fps={rates.TargetFps}");
        }

        lock (_gate)
        {
            // Both values are stored before any CodecAPI call. The new rate is used for sample
            // durations at once, but the media-type frame rate changes only at the next
            // ConfigureTypes.
            _targetBitrate = rates.TargetBps;
            _frameRateNum = Math.Clamp(rates.TargetFps, 1, 60);

            if (_codecApi == IntPtr.Zero)
            {
                return new ApplyRatesResult(ApplyStatus.Unsupported, null, "mf-no-icodecapi");
            }

            var setOk = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, (uint)_targetBitrate);
            TrySetBufferLocked();

            int? actualBps = null;
            if (MfCodecApi.TryGetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, out var readBack))
            {
                actualBps = (int)readBack;
            }

            // When the runtime set fails, the transform is reconfigured at the current visible
            // size; ConfigureTypes re-queries CodecAPI and reapplies _targetBitrate, after which
            // the set and read-back are tried once more.
            if (!setOk)
            {
                if (_configured && _visibleWidth >= 16 && _visibleHeight >= 16)
                {
                    try
                    {
                        ReconfigureForSizeLocked(_visibleWidth, _visibleHeight);
                        setOk = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, (uint)_targetBitrate);
                        actualBps = null;
                        if (MfCodecApi.TryGetUInt32(_codecApi, MfCodecApi.AvEncCommonMeanBitRate, out var readBack2))
                        {
                            actualBps = (int)readBack2;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "MfHw ApplyRates reconfigure after SetValue failure threw.");
                        return new ApplyRatesResult(ApplyStatus.RequiresRestart, actualBps, "mf-meanbitrate-set-failed-reconfigure-threw");
                    }
                }

                if (!setOk)
                {
                    return new ApplyRatesResult(ApplyStatus.RequiresRestart, actualBps, "mf-meanbitrate-set-failed");
                }
            }

            // The result maps as follows: no read-back gives RequiresRestart, a read-back
            // different from the target gives Failed, and an exact match gives Applied.
            if (!actualBps.HasValue)
            {
                // SetValue succeeded but no readback is available.
                return new ApplyRatesResult(ApplyStatus.RequiresRestart, null, "mf-set-ok-no-readback");
            }

            if (actualBps.Value != _targetBitrate)
            {
                return new ApplyRatesResult(
                    ApplyStatus.Failed,
                    actualBps,
                    $"mf-bitrate-readback-mismatch expected={_targetBitrate} actual={actualBps}");
            }

            return new ApplyRatesResult(ApplyStatus.Applied, actualBps, "mf-runtime-verified");
        }
    }

    /// <summary>Reliable IDR for webrtc-ready / PLI: CodecAPI hint plus sticky force on the next encode/sample.</summary>
    public KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason)
    {
        List<(uint Timestamp, byte[] Payload)>? emit = null;
        KeyFrameRequestResult result;
        lock (_gate)
        {
            _forceKeyFrame = true;
            var codecOk = _codecApi != IntPtr.Zero &&
                MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncVideoForceKeyFrame, 1);

            if (_forceKeyFrame && _started && _lastBgra is not null && _lastBgraWidth >= 16 && _lastBgraHeight >= 16 && _pump.IsAccepting)
            {
                try
                {
                    // The duration comes from the frame rate in whole milliseconds, for example
                    // 1000 / 12 gives 83, with a minimum of 1.
                    var durationMs = (uint)Math.Max(1, 1000 / Math.Max(1, _frameRateNum));
                    if (_isAsync)
                    {
                        EnqueueBgraLocked(_lastBgra, _lastBgraWidth, _lastBgraHeight, durationMs, forceKeyFrame: true);
                        _forceKeyFrame = false;
                        FeedInputsWhileCreditsLocked();
                    }
                    else
                    {
                        EncodeBgraFrameLocked(_lastBgra, _lastBgraWidth, _lastBgraHeight, durationMs, forceKeyFrame: true, ref emit);
                        _forceKeyFrame = false;
                    }
                }
                catch (SharpDXException ex)
                {
                    HandleMfExceptionLocked(ex, "keyframe");
                }
                catch (Exception ex)
                {
                    // Keep sticky force for next real encode; keyframe recovery must not drop the endpoint.
                    _logger.LogDebug(ex, "MfHw RequestKeyFrame sticky encode failed reason={Reason}", reason);
                }
            }

            result = new KeyFrameRequestResult(
                codecOk ? ApplyStatus.Applied : ApplyStatus.Unsupported,
                codecOk ? $"armed:{reason}" : "mf-force-keyframe-unsupported");
        }

        PublishEncoded(emit);
        FlushPendingArmOutsideGate();
        return result;
    }

    public void ForceKeyFrame()
    {
        _ = RequestKeyFrame(KeyFrameReason.Explicit);
    }

    private void ReleaseCodecApi()
    {
        if (_codecApi != IntPtr.Zero)
        {
            _ = Marshal.Release(_codecApi);
            _codecApi = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Converts into the shared scratch buffer and then copies into a new array, because the
    /// scratch buffer is reused by the next frame while this one may still wait in the queue. The
    /// frame is tagged with the current pump generation.
    /// </summary>
    private void EnqueueBgraLocked(byte[] bgra, int width, int height, uint durationMs, bool forceKeyFrame)
    {
        if (_nv12Scratch is null)
        {
            return;
        }

        if (width > AbsoluteMaxDimension || height > AbsoluteMaxDimension)
        {
            // Endpoint visible size should be clamped to policy coded max before reconfigure; reject in-hot-path oversize.
            OnEncodeFailureLocked();
            _logger.LogWarning(
                "MfHw enqueue rejected size={Width}x{Height} (policy max {MaxW}x{MaxH}).",
                width,
                height,
                AbsoluteMaxDimension,
                AbsoluteMaxDimension);
            return;
        }

        // Visible size is the frame's own and coded size is the configured one, so BgraToNv12
        // edge-replicates any extra coded rows and columns.
        BgraToNv12(bgra, width, height, _width, _height, _nv12Scratch);

        var queued = new byte[_nv12Scratch.Length];
        Buffer.BlockCopy(_nv12Scratch, 0, queued, 0, _nv12Scratch.Length);
        var frame = new MfHwQueuedFrame(queued, _width, _height, durationMs, _pump.Generation, forceKeyFrame);

        // Coalescing replaces stale INPUT only; never leaks stale OUTPUT.
        if (_pump.TryEnqueue(frame, out var droppedOldest) && droppedOldest)
        {
            Diag?.OnAsyncDroppedOldest();
        }
    }

    /// <summary>
    /// Submits queued frames for as long as the pump hands them out, the pump's credit accounting
    /// deciding how many. A forced-keyframe frame sets the CodecAPI flag just before its own
    /// submission.
    /// </summary>
    private void FeedInputsWhileCreditsLocked()
    {
        if (_transform is null || !_isAsync)
        {
            return;
        }

        while (_pump.TryTakeForProcessInput(out var frame))
        {
            try
            {
                if (frame.ForceKeyFrame && _codecApi != IntPtr.Zero)
                {
                    _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncVideoForceKeyFrame, 1);
                }

                using var sample = CreateNv12Sample(frame.Nv12, frame.DurationMs);
                _transform.ProcessInput(0, sample, 0);
            }
            catch (SharpDXException ex) when (ex.ResultCode.Code == MfENotAccepting)
            {
                // On backpressure the frame is handed back to the pump so it can be retried on a
                // later NeedInput, and feeding stops.
                _pump.RestoreAfterNotAccepting(frame);
                _logger.LogDebug("MfHw ProcessInput MF_E_NOTACCEPTING (backpressure).");
                break;
            }
            catch (SharpDXException ex)
            {
                // On any other MF error the frame that was taken is not handed back; recovery is
                // attempted and feeding stops.
                HandleMfExceptionLocked(ex, "ProcessInput");
                break;
            }
        }
    }

    /// <summary>
    /// Synchronous path: converts, submits, and then pulls every available output into emitBag. On
    /// backpressure the frame is dropped without being counted as a failure.
    /// </summary>
    private void EncodeBgraFrameLocked(byte[] bgra, int width, int height, uint durationMs, bool forceKeyFrame, ref List<(uint Timestamp, byte[] Payload)>? emitBag)
    {
        if (_transform is null || _nv12Scratch is null)
        {
            return;
        }

        if (forceKeyFrame && _codecApi != IntPtr.Zero)
        {
            _ = MfCodecApi.TrySetUInt32(_codecApi, MfCodecApi.AvEncVideoForceKeyFrame, 1);
        }

        BgraToNv12(bgra, width, height, _width, _height, _nv12Scratch);

        using var sample = CreateNv12Sample(_nv12Scratch, durationMs);
        try
        {
            _transform.ProcessInput(0, sample, 0);
        }
        catch (SharpDXException ex) when (ex.ResultCode.Code == MfENotAccepting)
        {
            _logger.LogDebug("MfHw sync ProcessInput MF_E_NOTACCEPTING (backpressure).");
            return;
        }
        catch (SharpDXException ex)
        {
            HandleMfExceptionLocked(ex, "sync-ProcessInput");
            return;
        }

        DrainOutputLocked(durationMs, ref emitBag);
    }

    /// <summary>
    /// Wraps NV12 bytes in a new MF sample stamped with the running sample time. The duration is at
    /// least 1 ms, in 100-nanosecond units, so 83 ms gives 830,000, and the running time advances
    /// by that amount.
    /// </summary>
    private Sample CreateNv12Sample(byte[] nv12, uint durationMs)
    {
        var durationHns = Math.Max(1UL, durationMs) * 10_000UL;
        var sample = MediaFactory.CreateSample();
        using var buffer = MediaFactory.CreateMemoryBuffer(nv12.Length);
        var ptr = buffer.Lock(out _, out _);
        try
        {
            Marshal.Copy(nv12, 0, ptr, nv12.Length);
            buffer.CurrentLength = nv12.Length;
        }
        finally
        {
            buffer.Unlock();
        }

        sample.AddBuffer(buffer);
        sample.SampleTime = _sampleTimeHns;
        sample.SampleDuration = (long)durationHns;
        _sampleTimeHns += (long)durationHns;
        return sample;
    }

    /// <summary>
    /// Loops until TryProcessOneOutput reports no more output; empty payloads are skipped and not
    /// counted.
    /// </summary>
    private void DrainOutputLocked(uint durationMs, ref List<(uint Timestamp, byte[] Payload)>? emitBag)
    {
        if (_transform is null)
        {
            return;
        }

        while (TryProcessOneOutput(durationMs, out var payload, out _))
        {
            if (payload is null || payload.Length <= 0)
            {
                continue;
            }

            _encodedSamples++;
            Diag?.OnEncodedSample();
            emitBag ??= [];
            // The first tuple value is the frame duration converted to 90 ticks per millisecond,
            // so 83 ms becomes 7,470.
            emitBag.Add((durationMs * 90, payload));
        }
    }

    /// <summary>
    /// Replaces the event generator and callback for the current transform. It refuses while a
    /// BeginGetEvent is outstanding, because MF would still hold the old objects. Only
    /// _eventPumpArmed is set here; the request itself is issued by ArmBeginGetEventOutsideGate.
    /// </summary>
    private void AttachEventPumpObjectsLocked()
    {
        if (_transform is null || !_isAsync)
        {
            return;
        }

        if (!_eventLifetime.CanReleaseResources)
        {
            throw new InvalidOperationException("MfHw event pump replace with outstanding BeginGetEvent.");
        }

        ReleaseEventPumpResourcesLocked();
        _eventLifetime.ResetForReuse();
        _eventGenerator = _transform.QueryInterface<MediaEventGenerator>();
        _eventCallback = new MfAsyncEventCallback(OnMediaEventInvoke);
        _eventPumpArmed = true;
    }

    /// <summary>
    /// Takes a snapshot of the generator and callback under _gate, records the begin in the
    /// lifetime tracker and remembers the generator for EndGetEvent. The MF call then runs without
    /// the lock, since the callback it schedules takes _gate. If the call throws, the begin is
    /// undone and recovery is attempted.
    /// </summary>
    private void ArmBeginGetEventOutsideGate()
    {
        MediaEventGenerator? gen;
        MfAsyncEventCallback? cb;
        lock (_gate)
        {
            if (!_eventPumpArmed || _disposed || !_eventLifetime.CanArm || _eventGenerator is null || _eventCallback is null)
            {
                return;
            }

            // At most one request is outstanding; when the tracker refuses the begin, another arm
            // is already pending or shutdown has started.
            if (!_eventLifetime.TryMarkBegin())
            {
                return;
            }

            gen = _eventGenerator;
            cb = _eventCallback;
            _pendingEndGenerator = gen;
        }

        try
        {
            gen!.BeginGetEvent(cb!, null);
        }
        catch (SharpDXException ex)
        {
            lock (_gate)
            {
                _eventLifetime.MarkEnd();
                if (_eventLifetime.CanReleaseResources)
                {
                    _pendingEndGenerator = null;
                }
            }

            _logger.LogWarning(ex, "MfHw BeginGetEvent failed.");
            lock (_gate)
            {
                TryRecoverOrFatalLocked("BeginGetEvent");
            }

            FlushPendingArmOutsideGate();
        }
    }

    /// <summary>
    /// Runs on the MF work queue. EndGetEvent is called without the lock, then the event is handled
    /// under _gate and a follow-up request is armed outside it. Re-arming is skipped when a
    /// recreate already queued its own arm, when the pump is fatal, or when shutdown has begun.
    /// </summary>
    private void OnMediaEventInvoke(AsyncResult asyncResult)
    {
        MediaEventGenerator? generator;
        lock (_gate)
        {
            // Prefers the generator the request was issued on, so a generator swapped in after a
            // recreate never receives an EndGetEvent for a request it did not start.
            generator = _pendingEndGenerator ?? _eventGenerator;
        }

        MediaEvent? evt = null;
        try
        {
            evt = generator?.EndGetEvent(asyncResult);
        }
        catch (SharpDXException ex)
        {
            _logger.LogDebug(ex, "MfHw EndGetEvent failed.");
            lock (_gate)
            {
                _eventLifetime.MarkEnd();
                if (_eventLifetime.CanReleaseResources)
                {
                    _pendingEndGenerator = null;
                }

                TryRecoverOrFatalLocked("EndGetEvent");
            }

            FlushPendingArmOutsideGate();
            return;
        }

        List<(uint Timestamp, byte[] Payload)>? emit = null;
        bool shouldArm;
        lock (_gate)
        {
            // The end is recorded before any early return, so Dispose's wait can become balanced
            // even after disposal.
            _eventLifetime.MarkEnd();
            if (_eventLifetime.CanReleaseResources)
            {
                _pendingEndGenerator = null;
            }

            try
            {
                if (_disposed || !_eventPumpArmed)
                {
                    return;
                }

                if (evt is not null)
                {
                    HandleMediaEventLocked(evt, ref emit);
                }

                shouldArm = _eventPumpArmed &&
                    !_disposed &&
                    !_pendingArmOutsideGate &&
                    _isAsync &&
                    _pump.Phase != MfHwAsyncPumpPhase.Fatal &&
                    _eventLifetime.CanArm;
            }
            finally
            {
                evt?.Dispose();
            }
        }

        PublishEncoded(emit);
        FlushPendingArmOutsideGate();
        if (shouldArm)
        {
            ArmBeginGetEventOutsideGate();
        }
    }

    /// <summary>
    /// Dispatches a single MF event. A failed status goes to recovery. NeedInput grants a credit
    /// and feeds queued frames, HaveOutput pulls exactly one output, DrainComplete updates the
    /// pump, and stream or format changes reconfigure at the current size. Marker and unknown
    /// events are ignored.
    /// </summary>
    private void HandleMediaEventLocked(MediaEvent mediaEvent, ref List<(uint Timestamp, byte[] Payload)>? emitBag)
    {
        Result status = mediaEvent.Status;

        if (status.Failure)
        {
            _logger.LogWarning("MfHw media event status failed hr=0x{Hr:X8} type={Type}", status.Code, mediaEvent.TypeInfo);
            TryRecoverOrFatalLocked("event-status");
            return;
        }

        switch (mediaEvent.TypeInfo)
        {
            case MediaEventTypes.TransformNeedInput:
                _pump.OnNeedInput(ReadEventStreamId(mediaEvent));
                Diag?.OnAsyncNeedInput();
                FeedInputsWhileCreditsLocked();
                break;

            case MediaEventTypes.TransformHaveOutput:
                _pump.OnHaveOutputSignal();
                Diag?.OnAsyncHaveOutput();
                // The duration again comes from the current frame rate; at 12 fps it is 83 ms and
                // is emitted as 7,470 ticks.
                if (TryProcessOneOutput((uint)Math.Max(1, 1000 / Math.Max(1, _frameRateNum)), out var payload, out _) && payload is not null && payload.Length > 0)
                {
                    _encodedSamples++;
                    Diag?.OnEncodedSample();
                    emitBag ??= [];
                    var durationMs = (uint)Math.Max(1, 1000 / Math.Max(1, _frameRateNum));
                    emitBag.Add((durationMs * 90, payload));
                }

                break;

            case MediaEventTypes.TransformDrainComplete:
                _pump.OnDrainComplete();
                Diag?.OnAsyncDrainComplete();
                break;

            case MediaEventTypes.StreamFormatChanged:
            case MediaEventTypes.TransformInputStreamStateChanged:
                _pump.OnFormatChange();
                Diag?.OnAsyncFormatChange();
                HandleStreamChangeLocked();
                break;

            case MediaEventTypes.TransformMarker:
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Converts the event value to an int stream id, falling back to 0 when the value is missing or
    /// cannot be converted.
    /// </summary>
    private static int ReadEventStreamId(MediaEvent mediaEvent)
    {
        try
        {
            var value = mediaEvent.Value;
            return value.Value switch
            {
                int i => i,
                uint u => (int)u,
                long l => (int)l,
                _ => Convert.ToInt32(value.Value),
            };
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Does nothing for sync or unconfigured transforms. Otherwise it sends the begin-streaming and
    /// start-of-stream messages, lets the pump accept frames again, and forces the first frame
    /// after the start to be a keyframe.
    /// </summary>
    private void EnsureStreamingLocked()
    {
        if (_transform is null || !_isAsync || !_configured)
        {
            return;
        }

        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, IntPtr.Zero);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, IntPtr.Zero);
        _pump.EnterStreaming();
        _forceKeyFrame = true;
    }

    /// <summary>
    /// drain=true asks the MFT to finish the input it already holds, while drain=false discards it.
    /// The end-of-stream messages follow in either case. Message failures are only logged, and the
    /// pump is always stopped.
    /// </summary>
    private void StopStreamingLocked(bool drain)
    {
        if (_transform is null || !_isAsync)
        {
            _pump.Stop();
            return;
        }

        try
        {
            if (drain)
            {
                _pump.BeginDrain();
                _transform.ProcessMessage(TMessageType.CommandDrain, IntPtr.Zero);
            }
            else
            {
                _transform.ProcessMessage(TMessageType.CommandFlush, IntPtr.Zero);
            }
        }
        catch (SharpDXException ex)
        {
            _logger.LogDebug(ex, "MfHw stop drain/flush message failed.");
        }

        try
        {
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, IntPtr.Zero);
            _transform.ProcessMessage(TMessageType.NotifyEndStreaming, IntPtr.Zero);
        }
        catch (SharpDXException ex)
        {
            _logger.LogDebug(ex, "MfHw end-streaming messages failed.");
        }

        _pump.Stop();
    }

    /// <summary>
    /// Tears down streaming on an async transform, reapplies types at the new visible size and
    /// restarts streaming. Bumping the generation marks frames queued under the old geometry as
    /// stale, and any drops this causes are reported to Diag as a delta. Sync transforms only get
    /// the generation bump and a forced keyframe.
    /// </summary>
    private void ReconfigureForSizeLocked(int width, int height)
    {
        var dropBefore = _pump.DroppedOldestCount;
        if (_isAsync && _transform is not null)
        {
            // Resize/type-change recreation: invalidate inputs from the old geometry.
            _pump.BumpGeneration();
            try
            {
                _transform.ProcessMessage(TMessageType.CommandFlush, IntPtr.Zero);
                _transform.ProcessMessage(TMessageType.NotifyEndOfStream, IntPtr.Zero);
                _transform.ProcessMessage(TMessageType.NotifyEndStreaming, IntPtr.Zero);
            }
            catch (SharpDXException ex)
            {
                _logger.LogDebug(ex, "MfHw resize flush/end-stream failed; recreating types.");
            }
        }
        else
        {
            _pump.BumpGeneration();
        }

        Diag?.OnAsyncDroppedOldest(_pump.DroppedOldestCount - dropBefore);

        ConfigureTypes(width, height);
        if (_isAsync)
        {
            EnsureStreamingLocked();
        }
        else
        {
            _forceKeyFrame = true;
        }
    }

    /// <summary>
    /// Reconfigures at the visible size, or at the coded size if no visible size is known yet. A
    /// failure is logged and passed to recovery instead of escaping into the event callback.
    /// </summary>
    private void HandleStreamChangeLocked()
    {
        try
        {
            if (_transform is null)
            {
                return;
            }

            // Reconfigure from the current source geometry.
            var w = _visibleWidth > 0 ? _visibleWidth : _width;
            var h = _visibleHeight > 0 ? _visibleHeight : _height;
            ReconfigureForSizeLocked(w, h);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MfHw stream/format change reconfigure failed.");
            TryRecoverOrFatalLocked("stream-change");
        }
    }

    /// <summary>
    /// Backpressure only logs. Any other HRESULT counts an encode failure, is logged without frame
    /// data, and triggers one recovery attempt.
    /// </summary>
    private void HandleMfExceptionLocked(SharpDXException ex, string where)
    {
        var hr = ex.ResultCode.Code;
        if (hr == MfENotAccepting)
        {
            _logger.LogDebug("MfHw {Where} MF_E_NOTACCEPTING (backpressure).", where);
            return;
        }

        OnEncodeFailureLocked();
        _logger.LogWarning(ex, "MfHw {Where} HRESULT=0x{Hr:X8} (counters only; no NAL/frame bytes).", where, hr);
        TryRecoverOrFatalLocked(where);
    }

    /// <summary>
    /// Returns true only when an async transform was recreated and a new event request is pending.
    /// A recreate is refused while a BeginGetEvent is outstanding, because the old generator cannot
    /// yet be released. The new transform is configured at the last coded size, at least 16 per
    /// side, and a re-arm is left in _pendingArmOutsideGate for the caller to flush outside the
    /// lock.
    /// </summary>
    private bool TryRecoverOrFatalLocked(string reason)
    {
        // Bounded: at most ONE full recreate per streak, then fatal. Never switch encoder in-session.
        if (!_pump.TryMarkRecreateAttempt())
        {
            _logger.LogError(
                "MfHw fatal after recreate; stop accepting frames (no mid-session FFmpeg switch). reason={Reason}",
                reason);
            _pump.MarkFatal();
            _eventPumpArmed = false;
            _eventLifetime.BeginShutdown();
            return false;
        }

        _logger.LogWarning("MfHw attempting one recreate after fatal error reason={Reason}", reason);

        try
        {
            _eventPumpArmed = false;
            _eventLifetime.BeginShutdown();
            // An outstanding request means MF still references the generator and callback, so in
            // that case the endpoint is marked fatal instead of replacing them.
            if (!_eventLifetime.CanReleaseResources)
            {
                _logger.LogError("MfHw recreate deferred: BeginGetEvent still outstanding. reason={Reason}", reason);
                _pump.MarkFatal();
                return false;
            }

            ReleaseEventPumpResourcesLocked();
            DisposeTransformLocked();

            _transform = ActivateHardwareH264Encoder()
                ?? throw new InvalidOperationException("MfHw recreate: no HW H.264 MFT.");

            _isAsync = UnlockAsyncTransformIfNeeded(_transform);
            ConfigureTypes(Math.Max(16, _width), Math.Max(16, _height));

            if (_isAsync)
            {
                AttachEventPumpObjectsLocked();
                EnsureStreamingLocked();
                _pump.EnterStreaming();
                _forceKeyFrame = true;
                // The arm cannot be issued here because _gate is held, so it is deferred to
                // FlushPendingArmOutsideGate.
                _pendingArmOutsideGate = _eventPumpArmed;
                return _eventPumpArmed;
            }

            _pump.EnterStreaming();
            _forceKeyFrame = true;
            return false;
        }
        catch (Exception ex)
        {
            // A failed recreate leaves no transform and a fatal pump, so every later sample is
            // dropped at the entry check.
            _logger.LogError(ex, "MfHw recreate failed; stop accepting frames. reason={Reason}", reason);
            _pump.MarkFatal();
            _eventPumpArmed = false;
            _eventLifetime.BeginShutdown();
            if (_eventLifetime.CanReleaseResources)
            {
                ReleaseEventPumpResourcesLocked();
            }

            DisposeTransformLocked();
            return false;
        }
    }

    /// <summary>
    /// Reads and clears the deferred-arm flag under the lock, then arms without it; callers invoke
    /// this after every locked section that might have set the flag.
    /// </summary>
    private void FlushPendingArmOutsideGate()
    {
        bool arm;
        lock (_gate)
        {
            arm = _pendingArmOutsideGate;
            _pendingArmOutsideGate = false;
        }

        if (arm)
        {
            ArmBeginGetEventOutsideGate();
        }
    }

    /// <summary>
    /// Also clears _eventPumpArmed so no new request is issued against released objects; disposal
    /// errors are swallowed.
    /// </summary>
    private void ReleaseEventPumpResourcesLocked()
    {
        _eventPumpArmed = false;
        _pendingEndGenerator = null;
        try
        {
            _eventGenerator?.Dispose();
        }
        catch
        {
            // Disposed already (MTA / MF object lifetime); ignore on teardown.
        }
        _eventGenerator = null;
        try
        {
            _eventCallback?.Dispose();
        }
        catch
        {
            // Ignore on teardown.
        }
        _eventCallback = null;
    }

    /// <summary>
    /// Raises each collected payload in order; a null or empty batch does nothing.
    /// </summary>
    private void PublishEncoded(List<(uint Timestamp, byte[] Payload)>? batch)
    {
        if (batch is null || batch.Count == 0)
        {
            return;
        }

        foreach (var item in batch)
        {
            OnVideoSourceEncodedSample?.Invoke(item.Timestamp, item.Payload);
        }
    }

    /// <summary>Read Annex B from an MF sample.</summary>
    private static byte[]? ReadSampleAnnexB(Sample sample)
    {
        // Copies the whole output into one managed array after flattening any multi-buffer sample;
        // empty output yields null.
        using var buffer = sample.ConvertToContiguousBuffer();
        var ptr = buffer.Lock(out _, out var currentLength);
        try
        {
            if (currentLength <= 0)
            {
                return null;
            }

            if (currentLength > MaxAnnexBBytes)
            {
                // Never allocate/copy unbounded MF output; drop the sample fail-closed instead.
                return null;
            }

            var payload = new byte[currentLength];
            Marshal.Copy(ptr, payload, 0, currentLength);
            // The copied bytes are passed through LabH264AnnexB.EnsureAnnexB before being
            // returned.
            return LabH264AnnexB.EnsureAnnexB(payload);
        }
        finally
        {
            buffer.Unlock();
        }
    }

    private void OnEncodeFailureLocked()
    {
        _encodeFailures++;
        Diag?.OnEncodeFailure();
    }

    /// <summary>
    /// Clearing _configured makes the next sample run a full configuration, and the CodecAPI
    /// reference is released before the transform it came from.
    /// </summary>
    private void DisposeTransformLocked()
    {
        _configured = false;
        ReleaseCodecApi();
        try
        {
            _transform?.Dispose();
        }
        catch
        {
            // COM/MF transform may already be disposed; ignore on recreate/teardown.
        }
        _transform = null;
    }

    private void ThrowIfDisposed()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }
    }

    /// <summary>
    /// Puts width in the upper 32 bits and height in the lower 32; casting height to uint keeps
    /// sign extension out of the upper half.
    /// </summary>
    private static long PackSize(int width, int height)
    {
        return ((long)width << 32) | (uint)height;
    }

    private static long PackRatio(int numerator, int denominator)
    {
        return ((long)numerator << 32) | (uint)denominator;
    }

    /// <summary>
    /// Encode the full visible BGRA region. Hardware H.264 often uses coded sizes larger than
    /// MF input WxH; excess rows/columns are edge-replicated (not solid gray bars).
    /// </summary>
    internal static void BgraToNv12(
        byte[] bgra,
        int visibleWidth,
        int visibleHeight,
        int codedWidth,
        int codedHeight,
        byte[] nv12)
    {
        if (visibleWidth < 1 || visibleHeight < 1 || codedWidth < 2 || codedHeight < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(visibleWidth), "Invalid BGRA/NV12 geometry.");
        }

        if ((codedWidth & 1) != 0 || (codedHeight & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(codedWidth), "Coded NV12 size must be even.");
        }

        if (codedWidth < visibleWidth || codedHeight < visibleHeight)
        {
            throw new ArgumentOutOfRangeException(
                nameof(codedWidth),
                "Coded size must cover visible size.");
        }

        var visibleSrcMinLength = checked(visibleWidth * visibleHeight * 4);
        var nv12MinLength = checked(codedWidth * codedHeight * 3) / 2;
        if (bgra.Length < visibleSrcMinLength)
        {
            throw new ArgumentException("BGRA buffer shorter than visible size.", nameof(bgra));
        }

        if (nv12.Length < nv12MinLength)
        {
            throw new ArgumentException("NV12 buffer shorter than coded size.", nameof(nv12));
        }

        var yCoded = codedWidth * codedHeight;
        for (var row = 0; row < codedHeight; row++)
        {
            var srcRow = row < visibleHeight ? row : visibleHeight - 1;
            var yRow = row * codedWidth;
            for (var col = 0; col < codedWidth; col++)
            {
                var srcCol = col < visibleWidth ? col : visibleWidth - 1;
                var srcIdx = (srcRow * visibleWidth + srcCol) * 4;
                var b = bgra[srcIdx];
                var g = bgra[srcIdx + 1];
                var r = bgra[srcIdx + 2];
                // Fixed-point luma: the coefficients are scaled by 256, +128 rounds, the shift
                // divides by 256 and +16 offsets. White (255,255,255) gives 219 + 16 = 235 and
                // black gives 16.
                nv12[yRow + col] = (byte)Math.Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16, 0, 255);
            }
        }

        // Chroma: 2x2 block average from visible region; coded border uses edge-clamped source.
        for (var row = 0; row < codedHeight; row += 2)
        {
            for (var col = 0; col < codedWidth; col += 2)
            {
                long sb = 0;
                long sg = 0;
                long sr = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    for (var dx = 0; dx < 2; dx++)
                    {
                        // Each 2x2 chroma block averages four source pixels with clamped
                        // coordinates, so blocks on the coded border reuse edge pixels.
                        var ry = Math.Min(row + dy, visibleHeight - 1);
                        var rx = Math.Min(col + dx, visibleWidth - 1);
                        var srcIdx = (ry * visibleWidth + rx) * 4;
                        sb += bgra[srcIdx];
                        sg += bgra[srcIdx + 1];
                        sr += bgra[srcIdx + 2];
                    }
                }

                var b = (int)(sb >> 2);
                var g = (int)(sg >> 2);
                var r = (int)(sr >> 2);
                // A gray input has equal r, g and b and makes both weighted sums zero, so U and V
                // both come out at 128.
                var u = (byte)Math.Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128, 0, 255);
                var v = (byte)Math.Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128, 0, 255);
                // U and V are interleaved in one plane after the luma plane, one pair per 2x2
                // block; for coded 4x4, block (2,2) puts U at 16 + 4 + 2 = 22 and V at 23.
                var uvIdx = yCoded + (row / 2) * codedWidth + col;
                nv12[uvIdx] = u;
                nv12[uvIdx + 1] = v;
            }
        }
    }

    /// <summary>
    /// Adapter that lets MF deliver BeginGetEvent completions on the standard work queue to a
    /// managed delegate, which here is OnMediaEventInvoke.
    /// </summary>
    private sealed class MfAsyncEventCallback : CallbackBase, IAsyncCallback
    {
        private readonly Action<AsyncResult> _onInvoke;

        public MfAsyncEventCallback(Action<AsyncResult> onInvoke)
        {
            _onInvoke = onInvoke;
        }

        public AsyncCallbackFlags Flags => AsyncCallbackFlags.None;

        public WorkQueueId WorkQueueId => WorkQueueId.Standard;

        public void Invoke(AsyncResult asyncResult)
        {
            _onInvoke(asyncResult);
        }
    }

    /// <summary>
    /// Sequential layout of two GUIDs matching the native MFT_REGISTER_TYPE_INFO passed by
    /// reference to MFTEnumEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MftRegisterTypeInfo
    {
        public Guid GuidMajorType;
        public Guid GuidSubtype;
    }
}
