// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegVideoEncoder (package not served here). It keeps the
// private fields the DesktopHost reads and writes by reflection, opens a codec context (an
// FFmpeg.AutoGen AVCodecContext in unmanaged memory, time base fixed at 1/30) on the first frame and
// after SetBitrate, and encodes with the stand-in codec of StandInH264. A forced keyframe is an
// IDR (closed GOP), and x264-params' keyint sets the keyframe interval.
using FFmpeg.AutoGen;

namespace SIPSorceryMedia.FFmpeg;

public sealed unsafe class FFmpegVideoEncoder : IDisposable
{
    private const int TimeBaseFps = 30;

    private readonly object _encoderLock = new();
    private readonly Dictionary<string, string> _codecOptions;
    private AVCodecContext* _encoderContext;
    private bool _isEncoderInitialised;
    private bool _forceKeyFrame;
    private bool _isDisposed;
    private long? _bit_rate;
    private int? _bit_rate_tolerance;
    private long? _rc_max_rate;
    private int _gopSize;
    private long _framesSinceKey;

    public FFmpegVideoEncoder(Dictionary<string, string>? codecOptions = null)
    {
        _codecOptions = codecOptions is null ? new() : new(codecOptions);
    }

    /// <summary>Stores the rates and closes an open codec, so the next frame reopens it with them.</summary>
    public void SetBitrate(long? bitRate, int? tolerance, long? reorderDepth, long? maxBitrate)
    {
        lock (_encoderLock)
        {
            _bit_rate = bitRate;
            _bit_rate_tolerance = tolerance;
            _rc_max_rate = maxBitrate;
            CloseContext();
        }
    }

    /// <summary>The next encoded frame is a keyframe.</summary>
    public void ForceKeyFrame()
    {
        lock (_encoderLock)
        {
            _forceKeyFrame = true;
        }
    }

    internal byte[]? Encode(byte[] bgra, int width, int height)
    {
        lock (_encoderLock)
        {
            if (_isDisposed || width < 2 || height < 2 || bgra.Length < width * height * 4)
            {
                return null;
            }

            var idr = false;
            if (!_isEncoderInitialised || _encoderContext->width != width || _encoderContext->height != height)
            {
                OpenContext(width, height);
                idr = true;
            }

            var forced = _forceKeyFrame;
            _forceKeyFrame = false;
            idr |= forced || (_gopSize > 0 && _framesSinceKey >= _gopSize);
            _framesSinceKey = idr ? 1 : _framesSinceKey + 1;

            // Bits per frame at the fixed 1/30 time base; without a rate, one bit per pixel.
            var bitRate = _encoderContext->bit_rate;
            var frameBytes = (int)Math.Min(1 << 20, bitRate > 0 ? bitRate / 8 / TimeBaseFps : (long)width * height / 8);
            return StandInH264.BuildAccessUnit(bgra, width, height, frameBytes, idr);
        }
    }

    public void Dispose()
    {
        lock (_encoderLock)
        {
            CloseContext();
            _isDisposed = true;
        }
    }

    private void OpenContext(int width, int height)
    {
        CloseContext();
        _encoderContext = (AVCodecContext*)NativeMemoryZeroed();
        _encoderContext->width = width;
        _encoderContext->height = height;
        _encoderContext->time_base = new AVRational { num = 1, den = TimeBaseFps };
        _encoderContext->bit_rate = _bit_rate ?? 0;
        _encoderContext->bit_rate_tolerance = _bit_rate_tolerance ?? 0;
        _encoderContext->rc_max_rate = _rc_max_rate ?? 0;
        _gopSize = 0;
        if (_codecOptions.TryGetValue("x264-params", out var x264))
        {
            foreach (var pair in x264.Split(':'))
            {
                if (pair.StartsWith("keyint=", StringComparison.Ordinal) && int.TryParse(pair.AsSpan(7), out var keyint))
                {
                    _gopSize = keyint;
                }
            }
        }

        _encoderContext->gop_size = _gopSize;
        _isEncoderInitialised = true;
    }

    private void CloseContext()
    {
        if (_encoderContext != null)
        {
            System.Runtime.InteropServices.NativeMemory.Free(_encoderContext);
            _encoderContext = null;
        }

        _isEncoderInitialised = false;
    }

    private static void* NativeMemoryZeroed() =>
        System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(AVCodecContext));
}
