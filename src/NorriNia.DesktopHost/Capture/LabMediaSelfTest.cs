/*
 * Runs the --check-media self-test in stages. It bootstraps FFmpeg natives, encodes a generated
 * BGRA frame to H.264 through the FFmpeg lab endpoint, and decodes that output with a separate
 * FFmpeg endpoint. It then constructs the MfHw-preferred encoder once as a non-fatal probe. Each
 * stage maps its failure to its own exit code and stops there, so a later stage runs only after
 * the earlier ones succeed. With media JSONL attached, a session_config record comes first and at
 * most one local_roundtrip record follows. Encode and decode both wait on a ManualResetEventSlim
 * set from endpoint callbacks.
 */
using System.Diagnostics;
using System.Net;
using NorriNia.Core.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorceryMedia.Abstractions;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// `--check-media` helper: natives + synthetic H.264 encode/decode.
/// Exit codes: 0=OK, 2=natives missing, 3=encode failed, 4=decode failed.
/// </summary>
internal static class LabMediaSelfTest
{
    public const int ExitOk = 0;
    public const int ExitNativesMissing = 2;
    public const int ExitEncodeFailed = 3;
    public const int ExitDecodeFailed = 4;

    /// <summary>Per-backend local roundtrip media.jsonl event.</summary>
    public const string EventLocalRoundtrip = "local_roundtrip";

    /// <summary>Backend identifier for the FFmpeg SW H.264 self-test.</summary>
    public const string H264EncoderBackend = "ffmpeg-sw-h264";

    public const int SyntheticWidth = 320;
    public const int SyntheticHeight = 180;
    /// <summary>
    /// Encode waits are bounded twice: the push loop spends up to 30 × 200 ms = 6 s, then a final
    /// wait of up to this 20 s, so a stalled encoder fails after roughly 26 s.
    /// </summary>
    private static readonly TimeSpan EncodeTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan DecodeTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Deterministic BGRA test pattern (no screen capture).</summary>
    public static byte[] CreateSyntheticBgra(int width = SyntheticWidth, int height = SyntheticHeight)
    {
        // Both sides must be at least 16 pixels; smaller values throw before any allocation.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 16);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 16);

        // checked turns an int overflow of width × height × 4 into an OverflowException instead of
        // a wrongly sized buffer; the default 320 × 180 frame is 230,400 bytes.
        var frame = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                // Each channel wraps modulo 256, giving a repeating gradient; at x=300, y=10 the
                // pixel is B=44, G=10, R=54, A=255.
                frame[i + 0] = (byte)(x & 0xFF); // B
                frame[i + 1] = (byte)(y & 0xFF); // G
                frame[i + 2] = (byte)((x + y) & 0xFF); // R
                frame[i + 3] = 0xFF; // A
            }
        }

        return frame;
    }

    public static int Run(ILogger? logger = null)
    {
        logger ??= NullLogger.Instance;

        // TryAttach can yield null, in which case the JSONL writes below are skipped by the null
        // checks in the writer helpers; using var tolerates a null value.
        using var media = MediaJsonlWriter.TryAttach("host");
        if (media is not null)
        {
            WriteSelfTestSessionConfig(media);
            logger.LogInformation("check-media: Media JSONL enabled path={Path} run_id={RunId}", media.FilePath, media.RunId);
        }

        try
        {
            // A bootstrap failure here is the only path to exit code 2, and it writes no roundtrip
            // record.
            LabFFmpegBootstrap.EnsureInitialized(logger: logger);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "check-media: FFmpeg natives/bootstrap failed.");
            Console.Error.WriteLine("check-media: FAIL natives/bootstrap");
            return ExitNativesMissing;
        }

        byte[] bgra;
        try
        {
            bgra = CreateSyntheticBgra();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "check-media: synthetic frame create failed.");
            return ExitEncodeFailed;
        }

        var backend = H264EncoderBackend;
        var encodeSw = Stopwatch.StartNew();
        long encodeMs;
        byte[] encoded;
        try
        {
            // The lab endpoint is driven through delegates that cast the IDisposable back to
            // FFmpegLabH264EncoderEndpoint. create re-runs the bootstrap before constructing it,
            // and each push sends the same frame with a duration argument of 100.
            encoded = EncodeWithLabEndpoint(
                backend,
                bgra,
                create: () =>
                {
                    LabFFmpegBootstrap.EnsureInitialized(logger: logger);
                    return new FFmpegLabH264EncoderEndpoint(logger);
                },
                start: e => ((FFmpegLabH264EncoderEndpoint)e).StartVideo(),
                close: e => ((FFmpegLabH264EncoderEndpoint)e).CloseVideo(),
                subscribe: (e, handler) => ((FFmpegLabH264EncoderEndpoint)e).OnVideoSourceEncodedSample += handler,
                unsubscribe: (e, handler) => ((FFmpegLabH264EncoderEndpoint)e).OnVideoSourceEncodedSample -= handler,
                push: e =>
                    ((FFmpegLabH264EncoderEndpoint)e).ExternalVideoSourceRawSample(
                        100,
                        SyntheticWidth,
                        SyntheticHeight,
                        bgra,
                        VideoPixelFormatsEnum.Bgra),
                logger);
            encodeMs = encodeSw.ElapsedMilliseconds;

            // EncodeWithLabEndpoint returns null on timeout, so null and empty output both count
            // as an encode failure with exit 3.
            if (encoded is null || encoded.Length == 0)
            {
                Console.Error.WriteLine("check-media: FAIL h264 encode produced no sample");
                WriteLocalRoundtrip(media, "h264", backend, encodeOk: false, decodeOk: false, encodeMs);
                return ExitEncodeFailed;
            }

            Console.Out.WriteLine($"check-media: h264 encode ok bytes={encoded.Length}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "check-media: H.264 encode failed.");
            Console.Error.WriteLine("check-media: FAIL h264 encode");
            WriteLocalRoundtrip(media, "h264", backend, encodeOk: false, decodeOk: false, durationMs: encodeSw.ElapsedMilliseconds);
            return ExitEncodeFailed;
        }

        // Decode time is measured separately and added to encodeMs, so duration_ms in the record
        // covers the whole roundtrip.
        var decodeSw = Stopwatch.StartNew();
        try
        {
            // profile-level-id 42e01f is constrained baseline at level 3.1, which
            // LabH264LevelSelector picks for 320×180: 20 × 12 = 240 macroblocks and at most 14,400
            // per second at 60 fps, inside the 3600 / 108,000 limits.
            var fmtp = "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f";
            if (!TryDecodeOne(encoded, VideoCodecsEnum.H264, LabH264CaptureVideoSource.H264PayloadType, fmtp, logger, out var width, out var height))
            {
                Console.Error.WriteLine("check-media: FAIL h264 decode");
                WriteLocalRoundtrip(media, "h264", backend, encodeOk: true, decodeOk: false, encodeMs + decodeSw.ElapsedMilliseconds);
                return ExitDecodeFailed;
            }

            Console.Out.WriteLine($"check-media: h264 decode ok {width}x{height}");
            WriteLocalRoundtrip(
                media,
                "h264",
                backend,
                encodeOk: true,
                decodeOk: true,
                encodeMs + decodeSw.ElapsedMilliseconds,
                visibleWxh: $"{width}x{height}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "check-media: H.264 decode failed.");
            Console.Error.WriteLine("check-media: FAIL h264 decode");
            WriteLocalRoundtrip(media, "h264", backend, encodeOk: true, decodeOk: false, encodeMs + decodeSw.ElapsedMilliseconds);
            return ExitDecodeFailed;
        }

        // One soft MfHw-vs-FFmpeg fallback probe (non-fatal).
        try
        {
            // The probe runs only after a successful roundtrip and cannot change the exit code.
            // Any exception it throws is logged and reported as error_ignored, including the
            // factory's fail-closed error when both backends fail.
            ProbeMfHwFallbackSoft(logger);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "check-media: MfHw soft probe threw (ignored).");
            Console.Out.WriteLine("check-media: mfhw soft=error_ignored");
        }

        Console.Out.WriteLine("check-media: OK");
        return ExitOk;
    }

    /// <summary>
    /// Emits <c>session_config</c> for the synthetic local roundtrip.
    /// Visible/coded 320×180 match FFmpeg SW H.264 encode width; codec fixed to h264.
    /// </summary>
    internal static void WriteSelfTestSessionConfig(MediaJsonlWriter writer)
    {
        if (writer is null)
        {
            return;
        }

        var codedWxh = $"{SyntheticWidth}x{SyntheticHeight}";
        var productVersion = typeof(LabMediaSelfTest).Assembly.GetName().Version?.ToString() ?? "unknown";
        writer.WriteSessionConfig(new Dictionary<string, object?>
        {
            ["product_version"] = productVersion,
            ["encoder_backend"] = H264EncoderBackend,
            ["codec"] = "h264",
            ["visible_wxh"] = codedWxh,
            ["coded_wxh"] = codedWxh,
            ["source"] = "check-media",
        });
    }

    internal static void WriteLocalRoundtrip(
        MediaJsonlWriter? writer,
        string codec,
        string encoderBackend,
        bool encodeOk,
        bool decodeOk,
        long durationMs,
        string? visibleWxh = null)
    {
        if (writer is null)
        {
            return;
        }

        // visible_wxh defaults to the synthetic size when no decoded size is given, while
        // coded_wxh is always the synthetic size.
        var wxh = string.IsNullOrWhiteSpace(visibleWxh)
            ? $"{SyntheticWidth}x{SyntheticHeight}"
            : visibleWxh;

        writer.Write(
            EventLocalRoundtrip,
            new Dictionary<string, object?>
            {
                ["codec"] = codec,
                ["encoder_backend"] = encoderBackend,
                ["visible_wxh"] = wxh,
                ["coded_wxh"] = $"{SyntheticWidth}x{SyntheticHeight}",
                ["encode_ok"] = encodeOk,
                ["decode_ok"] = decodeOk,
                ["duration_ms"] = durationMs,
            });
    }

    /// <summary>
    /// Constructs the resolved lab encoder (MfHw or FFmpeg fallback) without keyframe I/O.
    /// Used only by <c>--check-media</c>.
    /// </summary>
    private static void ProbeMfHwFallbackSoft(ILogger logger)
    {
        // overrideKind MfHw bypasses the environment selectors, so the factory tries MfHw first
        // and then FFmpeg once. The endpoint is disposed at scope exit without any frames being
        // pushed.
        using var endpoint = LabH264EncoderFactory.Create(logger, overrideKind: LabH264EncoderKind.MfHw);
        var diag = (endpoint as ILabH264EncoderEndpointWithDiag)?.Diag;
        // A missing diag, from an endpoint without the diag interface, counts as no fallback and
        // prints backend=unknown.
        var fellBack = diag?.MfHwFallback == true;
        var backend = diag?.BackendWire ?? "unknown";
        Console.Out.WriteLine(
            fellBack
                ? $"check-media: mfhw soft=fallback backend={backend}"
                : $"check-media: mfhw soft=available backend={backend}");
    }

    /// <summary>
    /// Encodes a synthetic sample through <see cref="ILabH264EncoderEndpoint"/> and captures the first output.
    /// </summary>
    private static byte[] EncodeWithLabEndpoint(
        string label,
        byte[] bgra,
        Func<IDisposable> create,
        Func<IDisposable, Task> start,
        Func<IDisposable, Task> close,
        Action<IDisposable, EncodedSampleDelegate> subscribe,
        Action<IDisposable, EncodedSampleDelegate> unsubscribe,
        Action<IDisposable> push,
        ILogger logger)
    {
        using var endpoint = create();
        using var got = new ManualResetEventSlim(false);
        byte[]? sample = null;
        // Empty callbacks are ignored. Each non-empty one overwrites sample, so the value returned
        // is the latest one seen by the time the wait completes.
        void Handler(uint _, byte[] encoded)
        {
            if (encoded is { Length: > 0 })
            {
                sample = encoded;
                got.Set();
            }
        }

        // Subscribing before start keeps output produced right after start from being missed; the
        // finally unsubscribes before closing.
        subscribe(endpoint, Handler);
        try
        {
            start(endpoint).GetAwaiter().GetResult();
            // The frame is pushed again on each pass because an encoder may buffer several inputs
            // before emitting; the loop stops as soon as the event is set.
            for (var i = 0; i < 30 && !got.IsSet; i++)
            {
                push(endpoint);
                got.Wait(TimeSpan.FromMilliseconds(200));
            }

            if (!got.Wait(EncodeTimeout))
            {
                logger.LogError("check-media: {Label} encode timed out after {Timeout}.", label, EncodeTimeout);
                // The null-forgiving null signals a timeout to the caller, which treats it as an
                // encode failure.
                return null!;
            }

            return sample!;
        }
        finally
        {
            unsubscribe(endpoint, Handler);
            try
            {
                // Close errors are only logged at debug level, so they cannot hide the encode
                // result or an exception already in flight.
                close(endpoint).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "check-media: {Label} CloseVideo threw.", label);
            }
        }
    }

    /// <summary>
    /// Uses the same wait pattern as EncodeWithLabEndpoint, but against a plain FFmpegVideoEndPoint
    /// restricted to one codec and configured with the given payload type, a 90 kHz clock and the
    /// fmtp.
    /// </summary>
    private static byte[] EncodeOne(
        string label,
        byte[] bgra,
        VideoCodecsEnum codec,
        int payloadType,
        string fmtp,
        ILogger logger)
    {
        using var encoder = new SIPSorceryMedia.FFmpeg.FFmpegVideoEndPoint();
        encoder.RestrictFormats(f => f.Codec == codec);
        encoder.SetVideoSourceFormat(new VideoFormat(codec, payloadType, 90_000, fmtp));

        using var got = new ManualResetEventSlim(false);
        byte[]? sample = null;
        void Handler(uint _, byte[] encoded)
        {
            if (encoded is { Length: > 0 })
            {
                sample = encoded;
                got.Set();
            }
        }

        encoder.OnVideoSourceEncodedSample += Handler;
        encoder.StartVideo().GetAwaiter().GetResult();
        try
        {
            for (var i = 0; i < 30 && !got.IsSet; i++)
            {
                encoder.ExternalVideoSourceRawSample(
                    100,
                    SyntheticWidth,
                    SyntheticHeight,
                    bgra,
                    VideoPixelFormatsEnum.Bgra);
                got.Wait(TimeSpan.FromMilliseconds(200));
            }

            if (!got.Wait(EncodeTimeout))
            {
                logger.LogError("check-media: {Label} encode timed out after {Timeout}.", label, EncodeTimeout);
                return null!;
            }

            return sample!;
        }
        finally
        {
            try
            {
                encoder.CloseVideo().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "check-media: {Label} CloseVideo threw.", label);
            }
        }
    }

    private static bool TryDecodeOne(
        byte[] encoded,
        VideoCodecsEnum codec,
        int payloadType,
        string fmtp,
        ILogger logger,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;
        // A fresh endpoint restricted to the codec acts as the decoder; only a decoded image with
        // positive width and height sets the event.
        using var decoder = new SIPSorceryMedia.FFmpeg.FFmpegVideoEndPoint();
        decoder.RestrictFormats(f => f.Codec == codec);

        using var got = new ManualResetEventSlim(false);
        var w = 0;
        var h = 0;
        decoder.OnVideoSinkDecodedSampleFaster += image =>
        {
            if (image.Width > 0 && image.Height > 0)
            {
                w = image.Width;
                h = image.Height;
                got.Set();
            }
        };

        var fmt = new VideoFormat(codec, payloadType, 90_000, fmtp);
        // GotVideoFrame takes a remote endpoint, so a loopback endpoint is supplied as the source
        // address for the in-memory frame.
        var remote = new IPEndPoint(IPAddress.Loopback, 9);
        decoder.GotVideoFrame(remote, 0, encoded, fmt);
        // If nothing decodes within 200 ms, the same access unit is fed again at timestamp 3000,
        // which is 1/30 s later on the 90 kHz clock.
        if (!got.Wait(TimeSpan.FromMilliseconds(200)))
        {
            // Second timestamp nudges decoders that hold the first frame.
            decoder.GotVideoFrame(remote, 3000, encoded, fmt);
        }

        // In the worst case, 200 ms plus this 15 s wait pass before decode is reported as failed.
        if (!got.Wait(DecodeTimeout))
        {
            logger.LogError("check-media: decode timed out after {Timeout}.", DecodeTimeout);
            return false;
        }

        width = w;
        height = h;
        // The width and height are captured in the callback closure and copied out only after the
        // event is set.
        return width > 0 && height > 0;
    }
}
