/*
 * Chooses an H.264 encoder backend and constructs it, preferring Media Foundation hardware when
 * MfHw resolves and trying FFmpeg software once if that construction throws. The kind comes from
 * LabH264EncoderOptions.Resolve, so an explicit override or default wins over the environment, and
 * FFmpeg is used when nothing is set. Both constructors are swappable delegates. Each returned
 * endpoint that supports diagnostics is tagged with its kind and whether the fallback was taken.
 */
using NorriNia.SecureHost.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Resolves and constructs the DesktopHost lab H.264 encoder.
/// </summary>
internal static class LabH264EncoderFactory
{
    public static ILabH264EncoderEndpoint Create(
        ILogger logger,
        string? ffmpegPath = null,
        LabH264EncoderKind? defaultKind = null,
        Func<ILogger, ILabH264EncoderEndpoint>? createMfHw = null,
        Func<ILogger, string?, ILabH264EncoderEndpoint>? createFFmpeg = null,
        LabH264EncoderKind? overrideKind = null)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // A caller's default kind (the auto codec path asks for MfHw) stands in for an override.
        LabH264EncoderKind resolved = LabH264EncoderOptions.Resolve(overrideKind ?? defaultKind);
        createMfHw ??= static log => MfHwLabH264EncoderEndpoint.CreateInitialized(log);
        createFFmpeg ??= static (log, ffmpeg) => CreateFFmpegEndpoint(log, ffmpeg);

        // An FFmpeg choice has no fallback: a constructor exception reaches the caller unchanged.
        if (resolved == LabH264EncoderKind.FFmpeg)
        {
            ILabH264EncoderEndpoint ff = createFFmpeg(logger, ffmpegPath);
            AttachDiag(ff, new LabH264EncoderDiag(LabH264EncoderKind.FFmpeg, false));
            logger.LogInformation("Lab H.264 encoder=ffmpeg init=ok");
            return ff;
        }

        // Any kind other than FFmpeg or MfHw fails here rather than quietly picking a backend.
        if (resolved != LabH264EncoderKind.MfHw)
        {
            throw new InvalidOperationException($"Unsupported lab H.264 encoder kind {resolved}.");
        }

        try
        {
            ILabH264EncoderEndpoint mf = createMfHw(logger);
            AttachDiag(mf, new LabH264EncoderDiag(LabH264EncoderKind.MfHw, false));
            logger.LogInformation("Lab H.264 encoder=mfhw init=ok");
            return mf;
        }
        catch (Exception mfEx)
        {
            // Any MfHw exception, not only a missing device, leads to exactly one FFmpeg attempt.
            logger.LogWarning(mfEx,
                "Lab H.264 encoder=ffmpeg reason=mfhw-fallback " +
                "(MF HW init failed; trying FFmpeg SW once).");

            try
            {
                ILabH264EncoderEndpoint ff = createFFmpeg(logger, ffmpegPath);
                AttachDiag(ff, new LabH264EncoderDiag(LabH264EncoderKind.FFmpeg, true));
                logger.LogInformation(
                    "Lab H.264 encoder=ffmpeg init=ok reason=mfhw-fallback");
                return ff;
            }
            catch (Exception ffEx)
            {
                // When both fail, the FFmpeg error becomes the inner exception, and the MfHw error
                // survives only in the warning log.
                throw new InvalidOperationException(
                    "Lab H.264 MfHw init failed and FFmpeg SW fallback also failed (fail-closed).",
                    ffEx);
            }
        }
    }

    private static ILabH264EncoderEndpoint CreateFFmpegEndpoint(ILogger logger, string? ffmpegPath)
    {
        // Natives are bootstrapped before the endpoint is constructed.
        LabFFmpegBootstrap.EnsureInitialized(ffmpegPath, logger);
        return new FFmpegLabH264EncoderEndpoint(logger);
    }

    private static void AttachDiag(ILabH264EncoderEndpoint endpoint, LabH264EncoderDiag diag)
    {
        // Endpoints without the diag interface are returned untagged.
        if (endpoint is ILabH264EncoderEndpointWithDiag d)
        {
            d.Diag = diag;
        }
    }
}
