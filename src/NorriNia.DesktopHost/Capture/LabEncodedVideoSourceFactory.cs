/*
 * Builds a LabH264CaptureVideoSource from the raw pump, the presence indicator and an H.264
 * encoder endpoint. An explicit H.264 request passes no default encoder kind. Every other codec
 * value, VP9 included, asks for the MfHw default, and the log records whether that endpoint
 * reports a fallback.
 */
using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Codec factory: Lab H.264; VP9 requests fall back to H.264.</summary>
internal static class LabEncodedVideoSourceFactory
{
    public static ILabEncodedCaptureVideoSource Create(
        ILabRawVideoPump pump,
        ILogger logger,
        LabVideoCodecKind codec,
        ICapturePresenceIndicator presence,
        Func<ILogger, ILabH264EncoderEndpoint>? createMfHw = null,
        Func<ILogger, string, ILabH264EncoderEndpoint>? createFFmpeg = null)
    {
        ArgumentNullException.ThrowIfNull(pump);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(presence);

        if (codec == LabVideoCodecKind.H264)
        {
            logger.LogInformation("Lab video codec=h264 reason=explicit");
            var h264Endpoint = LabH264EncoderFactory.Create(logger, null, defaultKind: null, createMfHw, createFFmpeg);
            return new LabH264CaptureVideoSource(pump, logger, h264Endpoint, presence);
        }

        if (codec == LabVideoCodecKind.Vp9)
        {
            logger.LogInformation("Lab video codec=vp9 requested; VP9 is not shipped, using h264 auto.");
        }

        var endpoint = LabH264EncoderFactory.Create(logger, null, defaultKind: LabH264EncoderKind.MfHw, createMfHw, createFFmpeg);
        // The reason is auto-ffmpeg only when the endpoint exposes diagnostics with MfHwFallback
        // true. Endpoints without diagnostics log auto-mfhw.
        var reason = endpoint is ILabH264EncoderEndpointWithDiag { Diag.MfHwFallback: true } ? "auto-ffmpeg" : "auto-mfhw";
        logger.LogInformation("Lab video codec=h264 reason={Reason}", reason);
        return new LabH264CaptureVideoSource(pump, logger, endpoint, presence);
    }
}
