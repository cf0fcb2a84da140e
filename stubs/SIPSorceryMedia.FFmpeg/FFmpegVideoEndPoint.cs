// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegVideoEndPoint (package not served here): encodes
// BGRA frames with the stand-in encoder and "decodes" stand-in access units back to their size.
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public sealed class FFmpegVideoEndPoint : IDisposable
{
    // Read by name through reflection by the DesktopHost's rate control.
    private readonly FFmpegVideoEncoder _ffmpegEncoder;
    private Func<VideoFormat, bool> _formatFilter = _ => true;
    private VideoFormat? _sourceFormat;
    private (int Width, int Height) _decodedSize;
    private bool _isClosed;

    public FFmpegVideoEndPoint(Dictionary<string, string>? encoderOptions = null)
    {
        _ffmpegEncoder = new FFmpegVideoEncoder(encoderOptions);
    }

    public event EncodedSampleDelegate? OnVideoSourceEncodedSample;

    public event VideoSinkSampleDecodedFasterDelegate? OnVideoSinkDecodedSampleFaster;

    public void RestrictFormats(Func<VideoFormat, bool> filter) => _formatFilter = filter;

    public void SetVideoSourceFormat(VideoFormat videoFormat)
    {
        if (!_formatFilter(videoFormat))
        {
            throw new ArgumentException($"Video format {videoFormat.Codec} is not supported.", nameof(videoFormat));
        }

        _sourceFormat = videoFormat;
    }

    public Task StartVideo()
    {
        _isClosed = false;
        return Task.CompletedTask;
    }

    public Task CloseVideo()
    {
        _isClosed = true;
        return Task.CompletedTask;
    }

    /// <summary>Encodes one frame and raises the access unit with its duration on the 90 kHz clock.</summary>
    public void ExternalVideoSourceRawSample(uint durationMilliseconds, int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat)
    {
        if (_isClosed || _sourceFormat is null || pixelFormat != VideoPixelFormatsEnum.Bgra)
        {
            return;
        }

        var encoded = _ffmpegEncoder.Encode(sample, width, height);
        if (encoded is not null)
        {
            OnVideoSourceEncodedSample?.Invoke(durationMilliseconds * 90, encoded);
        }
    }

    public void ForceKeyFrame() => _ffmpegEncoder.ForceKeyFrame();

    /// <summary>Decodes one received access unit and raises the picture size once a size is known.</summary>
    public void GotVideoFrame(IPEndPoint remoteEndPoint, uint timestamp, byte[] payload, VideoFormat format)
    {
        if (!_formatFilter(format) || !StandInH264.TryReadAccessUnit(payload, ref _decodedSize, out var hasSlice))
        {
            return;
        }

        if (hasSlice && _decodedSize.Width > 0 && _decodedSize.Height > 0)
        {
            OnVideoSinkDecodedSampleFaster?.Invoke(new RawImage { Width = _decodedSize.Width, Height = _decodedSize.Height });
        }
    }

    public void Dispose() => _ffmpegEncoder.Dispose();
}
