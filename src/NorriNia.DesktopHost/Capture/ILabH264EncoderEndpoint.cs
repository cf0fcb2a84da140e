using SIPSorceryMedia.Abstractions;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Lab H.264 encoder: BGRA frames in, Annex B access units out, live rates and keyframes.</summary>
internal interface ILabH264EncoderEndpoint : IDisposable
{
    event EncodedSampleDelegate OnVideoSourceEncodedSample;

    void SetVideoSourceFormat(VideoFormat videoFormat);

    Task StartVideo();

    Task CloseVideo();

    void ExternalVideoSourceRawSample(
        uint durationMilliseconds,
        int width,
        int height,
        byte[] sample,
        VideoPixelFormatsEnum pixelFormat);

    ApplyRatesResult ApplyRates(Rates rates);

    KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason);

    void ForceKeyFrame();
}

/// <summary>Encoder tagged by the factory with its backend diagnostics.</summary>
internal interface ILabH264EncoderEndpointWithDiag
{
    LabH264EncoderDiag? Diag { get; set; }
}

internal enum LabH264EncoderKind
{
    FFmpeg,
    MfHw,
}

internal enum KeyFrameReason
{
    Explicit,
    QualityChange,
}

/// <summary>Outcome of applying rates or a keyframe request to an encoder.</summary>
internal enum ApplyStatus
{
    Applied,
    RequiresRestart,
    Unsupported,
    Failed,
}
