/*
 * Declares a capture source that emits already-encoded video through OnVideoSourceEncodedSample.
 * It also supports format selection, start and close, rate changes and key-frame requests.
 */
using SIPSorceryMedia.Abstractions;

namespace NorriNia.DesktopHost.Capture;

internal interface ILabEncodedCaptureVideoSource : IAsyncDisposable, IDisposable
{
    event EncodedSampleDelegate OnVideoSourceEncodedSample;

    List<VideoFormat> GetVideoSourceFormats();

    void SetVideoSourceFormat(VideoFormat videoFormat);

    Task<bool> StartVideoAsync();

    Task CloseVideoAsync();

    ApplyRatesResult ApplyRates(Rates rates);

    KeyFrameRequestResult RequestKeyFrame(KeyFrameReason reason);

    /// <summary>
    /// This default body ignores network feedback. Implementers override it only if they react to
    /// feedback.
    /// </summary>
    void OnNetworkFeedback(NetworkFeedbackSample sample)
    {
        _ = sample;
    }
}
