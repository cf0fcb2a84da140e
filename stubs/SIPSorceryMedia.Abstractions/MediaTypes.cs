// Stand-in for the SIPSorceryMedia.Abstractions package (not served here): only the types the
// DesktopHost capture code uses.
namespace SIPSorceryMedia.Abstractions;

/// <summary>Raised with one encoded access unit and its duration in RTP clock units.</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

/// <summary>Raised with one decoded picture.</summary>
public delegate void VideoSinkSampleDecodedFasterDelegate(RawImage rawImage);

public enum VideoCodecsEnum
{
    H264,
}

public enum VideoPixelFormatsEnum
{
    Bgra,
}

/// <summary>
/// A video format as offered in SDP (codec, payload type, clock rate, fmtp); only the codec is
/// read by the callers.
/// </summary>
public struct VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string parameters)
    {
        Codec = codec;
    }

    public VideoCodecsEnum Codec { get; }
}

/// <summary>A decoded picture.</summary>
public sealed class RawImage
{
    public int Width { get; set; }

    public int Height { get; set; }
}
