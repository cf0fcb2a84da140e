using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorriNia.Contracts.Ipc;
using NorriNia.Core.Media;
using NorriNia.DesktopHost.Capture;
using SIPSorceryMedia.Abstractions;

namespace NorriNia.Tests;

/// <summary>
/// DesktopHost capture and encoding through the media stand-ins: quality and rate control, the
/// level selector, the keyframe gate, encoder selection with its MfHw fallback, the encoded capture
/// source and the `--check-media` self-test. One class, because CaptureSoftScale is process-wide.
/// </summary>
public sealed class CaptureTests : IDisposable
{
    private static readonly ILogger Log = NullLogger.Instance;

    /// <summary>
    /// xUnit builds a new instance for every test, so this reset and the one in Dispose return the
    /// process-wide width cap to its default before and after each test.
    /// OfferFmtpFollowsTheQualityCap depends on starting uncapped.
    /// </summary>
    public CaptureTests() => CaptureSoftScale.ResetRuntimeMaxWidth();

    public void Dispose() => CaptureSoftScale.ResetRuntimeMaxWidth();

    [Fact]
    public void SustainedSevereLossCutsTheRateAndThenStepsTheWidthDown()
    {
        long now = 0;
        var controller = new AdaptiveRateController(() => now, () => (1920, 1080));
        // This is the starting point for a 1080p display: a 2.5 Mbps target, 3.25 Mbps (1.3 times
        // that), 12 fps and a 3840 width cap.
        Assert.Equal(new AdaptiveQualityTarget(2_500_000, 3_250_000, 12, 3840), controller.Current);

        // One severe reading (15% loss) cuts the rate to 70%: 2,500,000 × 0.7 = 1,750,000.
        Assert.True(controller.OnFeedback(Viewer(loss: 0.15), out var cut));
        Assert.Equal(1_750_000, cut.TargetBps);

        // A second severe reading inside the 700 ms decrease interval changes nothing.
        now = 300;
        Assert.False(controller.OnFeedback(Viewer(loss: 0.15), out _));

        // Below the 3840 rung's floor for 3 s: the width drops to the next rung of a 1080p display.
        AdaptiveQualityTarget target = cut;
        for (now = 700; now <= 7_000; now += 700)
        {
            // Ten readings 700 ms apart, from 700 to 7,000 ms, keep the loss severe long enough
            // for the rate to reach the floor and stay under it past 3 s.
            controller.OnFeedback(Viewer(loss: 0.15), out target);
        }

        Assert.Equal(1280, target.MaxWidth);
        Assert.Equal(AdaptiveRateController.FloorBps, target.TargetBps);
        Assert.Equal(5, target.TargetFps);
    }

    [Fact]
    public void ReceiverReportsActOnlyOnceViewerFeedbackIsStale()
    {
        long now = 10_000;
        var controller = new AdaptiveRateController(() => now, () => (1920, 1080));
        // A moderate viewer reading (3% loss, 100 ms queue) leaves the target alone but makes
        // viewer feedback fresh at 10,000 ms.
        Assert.False(controller.OnFeedback(Viewer(loss: 0.03, queueMs: 100), out _));

        now = 12_000;
        // Two seconds after that viewer report the receiver report is ignored even at 20% loss. At
        // three seconds it counts and cuts to 70%, as a severe viewer reading would.
        Assert.False(controller.OnFeedback(Receiver(loss: 0.2), out _));

        now = 13_000;
        Assert.True(controller.OnFeedback(Receiver(loss: 0.2), out var after));
        Assert.Equal(1_750_000, after.TargetBps);

        // Good viewer readings ramp up again once the hold after a decrease is over.
        now = 15_000;
        // The ramp adds 5%: 1,750,000 × 1.05 = 1,837,500, reached 2 s after the cut.
        Assert.True(controller.OnFeedback(Viewer(loss: 0.0, queueMs: 10, recvBps: 1_750_000), out var ramped));
        Assert.Equal(1_837_500, ramped.TargetBps);
    }

    [Theory]
    [InlineData(2560, 1440, 1920, 1920, 1080)]
    [InlineData(1280, 720, 1920, 1280, 720)]
    [InlineData(1920, 1080, 1, 0, 0)]
    public void SoftScaleKeepsTheAspectAndNeverUpscales(int nativeW, int nativeH, int maxWidth, int w, int h)
    {
        // 2560x1440 under a 1920 cap scales to 1920x1080 and keeps 16:9. 1280x720 under the same
        // cap stays as it is. A 1 px cap gives 0x0 rather than a one-pixel sliver.
        Assert.Equal((w, h), CaptureSoftScale.ComputeFrameSize(nativeW, nativeH, maxWidth));
    }

    [Fact]
    public void QualityTiersSetTheWidthFpsAndGenerationOnlyForKnownRungs()
    {
        var generation = CaptureSoftScale.QualityGeneration;
        // 1600 is not a rung, so it is refused and the generation stays, leaving
        // TryApplyCurrentTier nothing new to apply.
        Assert.False(CaptureSoftScale.ApplyQuality(1600));
        Assert.Equal(generation, CaptureSoftScale.QualityGeneration);

        Assert.True(CaptureSoftScale.ApplyQuality(1280));
        Assert.Equal(generation + 1, CaptureSoftScale.QualityGeneration);
        Assert.Equal(LabQualityTierKind.Low, CaptureSoftScale.CurrentTier.Kind);
        Assert.Equal((1280, 720), CaptureSoftScale.ComputeFrameSize(1920, 1080));
        Assert.Equal(10, CaptureSoftScale.TargetFps);
        // The adaptive cap lowers the tier's 10 fps to 8.
        CaptureSoftScale.SetAdaptiveFpsCap(8);
        Assert.Equal(8, CaptureSoftScale.TargetFps);
        // The coded size pads 1366 up to 1376, a multiple of 16, and 768 already is one. The 1280
        // cap does not limit it.
        Assert.Equal((1376, 768), CaptureSoftScale.ComputeCodedFrameSize(1366, 768));
    }

    [Fact]
    public void TierApplyPushesRatesOncePerGenerationAndRetriesFailuresAfterBackoff()
    {
        var source = new FakeEncodedSource { Status = ApplyStatus.Applied };
        var quality = new MediaQualityController(LabVideoCodecKind.H264, Log);

        Assert.True(CaptureSoftScale.ApplyQuality(1920));
        // The first apply of a new generation pushes the tier's rates once and asks for one
        // keyframe tagged QualityChange. A second call for the same generation returns null.
        Assert.Equal(ApplyStatus.Applied, quality.TryApplyCurrentTier(source)!.Value.Status);
        Assert.Equal(new Rates(2_500_000, 3_250_000, 12), source.Applied.Single());
        Assert.Equal([KeyFrameReason.QualityChange], source.KeyFrames);
        Assert.Null(quality.TryApplyCurrentTier(source));

        source.Status = ApplyStatus.Failed;
        CaptureSoftScale.ApplyQuality(1280);
        Assert.Equal(ApplyStatus.Failed, quality.TryApplyCurrentTier(source)!.Value.Status);
        // The sleep lets the failure backoff run out, so the same generation is retried and its 10
        // fps rates reach the source.
        Thread.Sleep(200);
        source.Status = ApplyStatus.Applied;
        Assert.Equal(ApplyStatus.Applied, quality.TryApplyCurrentTier(source)!.Value.Status);
        Assert.Equal(10, source.Applied.Last().TargetFps);

        // An encoder without tier rate control is not asked; the generation counts as handled.
        CaptureSoftScale.ApplyQuality(3840);
        var applied = source.Applied.Count;
        Assert.Equal(ApplyStatus.Unsupported, quality.TryApplyCurrentTier(source, encoderRateControlSupported: false)!.Value.Status);
        Assert.Equal(applied, source.Applied.Count);
        Assert.Null(quality.TryApplyCurrentTier(source));
    }

    [Theory]
    [InlineData(1280, 720, 30, 31)]
    [InlineData(1920, 1088, 30, 40)]
    [InlineData(2560, 1440, 30, 50)]
    [InlineData(3840, 2160, 12, 51)]
    public void LevelSelectorPicksTheSmallestLevelThatFits(int w, int h, int fps, int level)
    {
        // The levels are 3.1 for 720p30, 4.0 for 1080p30 (1088 is the height padded to 16) and 5.0
        // for 1440p30. 4K fits no lower level than 5.1, even at 12 fps.
        Assert.Equal(level, LabH264LevelSelector.SelectLevelIdc(w, h, fps));
        // profile-level-id is profile_idc 0x42, constraint byte 0xe0, then level_idc in hex: 31 is
        // 1f, 40 is 28, 50 is 32 and 51 is 33.
        Assert.EndsWith("profile-level-id=42e0" + level.ToString("x2"), LabH264LevelSelector.BuildConstrainedBaselineFmtp(w, h, fps));
    }

    [Fact]
    public void OfferFmtpFollowsTheQualityCap()
    {
        // Uncapped, the offer announces level 5.1 (0x33). Under the 1280 cap it drops to 3.1
        // (0x1f).
        Assert.EndsWith("42e033", LabH264CaptureVideoSource.BuildOfferFmtp());
        CaptureSoftScale.ApplyQuality(1280);
        Assert.EndsWith("42e01f", LabH264CaptureVideoSource.BuildOfferFmtp());
    }

    [Fact]
    public void MaskedColourCursorReplacesWhereTheMaskIsZeroAndXorsWhereItIsFull()
    {
        // A 2x1 cursor: the first pixel's mask is 0 (replace), the second's 0xFF (XOR).
        var shape = new CachedPointerShape(DxgiCursorOverlay.ShapeTypeMaskedColor, 2, 1, 8, 0, 0, [0x10, 0x20, 0x30, 0x00, 0x0F, 0x0F, 0x0F, 0xFF]);
        var frame = Enumerable.Repeat((byte)0xF0, 2 * 2 * 4).ToArray();

        DxgiCursorOverlay.Blit(frame, 2, 2, 2, 2, 0, 0, true, in shape);

        // The replaced pixel comes out opaque (alpha 0xFF). The XOR pixel keeps the frame's alpha
        // 0xF0, and 0xF0 XOR 0x0F gives 0xFF in each colour byte. Only the first row is checked.
        Assert.Equal([0x10, 0x20, 0x30, 0xFF, 0xFF, 0xFF, 0xFF, 0xF0], frame[..8]);
    }

    [Fact]
    public void KeyframeGateLetsOneRecoveryThroughPerInterval()
    {
        long last = 0;
        // The gate stamps last on entry, so an immediate second try is refused. An interval of 0
        // lets it through again.
        Assert.True(LabKeyframeRecoveryGate.TryEnter(ref last));
        Assert.False(LabKeyframeRecoveryGate.TryEnter(ref last));
        Assert.True(LabKeyframeRecoveryGate.TryEnter(ref last, minIntervalMs: 0));
    }

    [Fact]
    public void MfHwFailsOffWindowsAndTheFactoryFallsBackToFFmpegOnce()
    {
        using var endpoint = LabH264EncoderFactory.Create(Log, overrideKind: LabH264EncoderKind.MfHw);
        Assert.IsType<FFmpegLabH264EncoderEndpoint>(endpoint);
        var diag = ((ILabH264EncoderEndpointWithDiag)endpoint).Diag!;
        Assert.True(diag.MfHwFallback);
        Assert.Equal("ffmpeg", diag.BackendWire);

        // When both creators fail, the factory throws InvalidOperationException with the FFmpeg
        // error as InnerException, not the hardware one.
        var error = Assert.Throws<InvalidOperationException>(() => LabH264EncoderFactory.Create(
            Log,
            overrideKind: LabH264EncoderKind.MfHw,
            createMfHw: _ => throw new InvalidOperationException("mf"),
            createFFmpeg: (_, _) => throw new DllNotFoundException("ff")));
        Assert.IsType<DllNotFoundException>(error.InnerException);
    }

    [Theory]
    [InlineData((int)LabVideoCodecKind.H264, 0)]
    [InlineData((int)LabVideoCodecKind.Vp9, 1)]
    [InlineData((int)LabVideoCodecKind.Auto, 1)]
    public void AutoCodecPrefersTheHardwareEncoderExplicitH264LeavesItToTheOptions(int codec, int mfHwAttempts)
    {
        var attempts = 0;
        using var source = LabEncodedVideoSourceFactory.Create(
            new FakePump(),
            Log,
            (LabVideoCodecKind)codec,
            NoOpCapturePresenceIndicator.Instance,
            createMfHw: _ =>
            {
                attempts++;
                throw new DllNotFoundException("mfplat");
            },
            createFFmpeg: (log, _) => new FFmpegLabH264EncoderEndpoint(log));
        // Explicit H.264 makes no hardware attempt, while Vp9 and Auto each make exactly one.
        // After the failure all three end on FFmpeg.
        Assert.Equal(mfHwAttempts, attempts);
        Assert.Equal("ffmpeg", ((LabH264CaptureVideoSource)source).EncoderBackendWire);
    }

    [Theory]
    [InlineData("hw", true, (int)LabH264EncoderKind.MfHw)]
    [InlineData("sw", true, (int)LabH264EncoderKind.FFmpeg)]
    [InlineData("", true, (int)LabH264EncoderKind.FFmpeg)]
    [InlineData("gpu", false, (int)LabH264EncoderKind.FFmpeg)]
    public void EncoderOptionParsingAcceptsOnlyKnownNames(string raw, bool ok, int kind)
    {
        // An empty string parses as FFmpeg. An unknown name fails TryParse, and Resolve throws for
        // it rather than falling back.
        Assert.Equal(ok, LabH264EncoderOptions.TryParse(raw, out var parsed));
        Assert.Equal((LabH264EncoderKind)kind, parsed);
        if (!ok)
        {
            Assert.Throws<InvalidOperationException>(() => LabH264EncoderOptions.Resolve(overrideRaw: raw));
        }
    }

    [Fact]
    public async Task CaptureSourceEncodesPumpFramesRefinesStillFramesAndAppliesRatesAndKeyframes()
    {
        var pump = new FakePump();
        var source = new LabH264CaptureVideoSource(pump, Log, new FFmpegLabH264EncoderEndpoint(Log));
        var samples = new BlockingCollection<(uint Duration, byte[] Sample)>();
        source.OnVideoSourceEncodedSample += (duration, sample) => samples.Add((duration, sample));

        Assert.True(await source.StartVideoAsync());
        Assert.True(pump.Started);

        pump.Raise(new LabRawVideoFrame(LabMediaSelfTest.CreateSyntheticBgra(64, 48), 64, 48, 83));
        Assert.True(samples.TryTake(out var first, TimeSpan.FromSeconds(10)));
        // The duration is in 90 kHz RTP clock ticks: 83 ms × 90 = 7,470.
        Assert.Equal(83u * 90, first.Duration);
        Assert.True(MediaAccessUnitHints.LooksLikeH264Idr(first.Sample));

        // The still frame is submitted again on the refinement timer.
        Assert.True(samples.TryTake(out var refined, TimeSpan.FromSeconds(10)));
        Assert.False(MediaAccessUnitHints.LooksLikeH264Idr(refined.Sample));

        var keyframe = source.RequestKeyFrame(KeyFrameReason.Explicit);
        Assert.Equal(ApplyStatus.Applied, keyframe.Status);
        Assert.Equal("armed+sticky-resubmit:Explicit", keyframe.Reason);
        Assert.True(TakeUntil(samples, s => MediaAccessUnitHints.LooksLikeH264Idr(s)));

        // Feedback sets a rate (1.75 Mbps at 12 fps) that reaches the open encoder: frames take the
        // per-frame budget of the scaled rate at the encoder's fixed 1/30 time base.
        source.OnNetworkFeedback(Viewer(loss: 0.15));
        pump.Raise(new LabRawVideoFrame(LabMediaSelfTest.CreateSyntheticBgra(64, 48), 64, 48, 83));
        // With integer division at each step: 1,750,000 × 30 / 12 = 4,375,000 bits per second, / 8
        // = 546,875 bytes, / 30 = 18,229 bytes per frame.
        var frameBytes = 1_750_000 * 30 / 12 / 8 / 30;
        Assert.True(TakeUntil(samples, s => s.Length > frameBytes));

        await source.CloseVideoAsync();
        // This drops samples still in flight from before the close, so the check below sees only
        // what follows it.
        while (samples.TryTake(out _))
        {
        }

        pump.Raise(new LabRawVideoFrame(LabMediaSelfTest.CreateSyntheticBgra(64, 48), 64, 48, 83));
        // After CloseVideoAsync the pump is stopped and a raised frame gives no sample within 500
        // ms. Only DisposeAsync disposes the pump.
        Assert.False(samples.TryTake(out _, TimeSpan.FromMilliseconds(500)));
        Assert.False(pump.Started);
        await source.DisposeAsync();
        Assert.True(pump.Disposed);
    }

    [Fact]
    public void CheckMediaRunsItsEncodeDecodeAndProbeThroughTheStandIns()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console.Out is process-wide. The finally restores it even when Run throws, so later
        // output does not land in this writer.
        Console.SetOut(output);
        int exitCode;
        try
        {
            exitCode = LabMediaSelfTest.Run(Log);
        }
        finally
        {
            Console.SetOut(previous);
        }

        var text = output.ToString();
        Assert.Equal(LabMediaSelfTest.ExitOk, exitCode);
        Assert.Contains("check-media: h264 encode ok", text);
        Assert.Contains("check-media: h264 decode ok 320x180", text);
        Assert.Contains("check-media: mfhw soft=fallback backend=ffmpeg", text);
        Assert.Contains("check-media: OK", text);
    }

    private static bool TakeUntil(BlockingCollection<(uint Duration, byte[] Sample)> samples, Func<byte[], bool> match)
    {
        // Samples that do not match are discarded. False means 10 s passed without any sample at
        // all, not merely without a match.
        while (samples.TryTake(out var next, TimeSpan.FromSeconds(10)))
        {
            if (match(next.Sample))
            {
                return true;
            }
        }

        return false;
    }

    private static NetworkFeedbackSample Viewer(double loss, int queueMs = 500, int recvBps = 0) =>
        new(NetworkFeedbackSource.ViewerReport, recvBps, loss, 50, queueMs);

    private static NetworkFeedbackSample Receiver(double loss) =>
        new(NetworkFeedbackSource.ReceiverReport, 0, loss, 0, 0);

    private sealed class FakePump : ILabRawVideoPump
    {
        public event Action<LabRawVideoFrame>? FrameArrived;

        public bool Started { get; private set; }

        public bool Disposed { get; private set; }

        public void Raise(LabRawVideoFrame frame) => FrameArrived?.Invoke(frame);

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            Started = true;
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Started = false;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakeEncodedSource : ILabEncodedCaptureVideoSource
    {
        public ApplyStatus Status { get; set; }

        public List<Rates> Applied { get; } = [];

        public List<KeyFrameReason> KeyFrames { get; } = [];

        public event EncodedSampleDelegate OnVideoSourceEncodedSample
        {
            // Handlers are dropped because this fake never raises samples. Only ApplyRates follows
            // Status, and RequestKeyFrame always answers Applied.
            add { }
            remove { }
        }

        public ApplyRatesResult ApplyRates(Rates rates)
        {
            Applied.Add(rates);
            return new ApplyRatesResult(Status);
        }

        public KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason)
        {
            KeyFrames.Add(reason);
            return new KeyFrameRequestResult(ApplyStatus.Applied, null);
        }

        public List<VideoFormat> GetVideoSourceFormats() => [];

        public void SetVideoSourceFormat(VideoFormat videoFormat)
        {
        }

        public Task<bool> StartVideoAsync() => Task.FromResult(true);

        public Task CloseVideoAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        public void Dispose()
        {
        }
    }
}
