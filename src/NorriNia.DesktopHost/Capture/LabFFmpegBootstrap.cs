/*
 * Registers FFmpeg native libraries at most once per process, under a lock. A resolved library
 * directory goes through LabFFmpegNativeRegistration. Without one, SIPSorcery's own Initialise
 * runs, but only if binaries are not already registered. Any registration exception, or binaries
 * still unregistered afterwards, becomes an InvalidOperationException with the reinstall message.
 * The flag then stays false, so a later call tries again.
 */
using NorriNia.Core.Media;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Registers FFmpeg for encode+decode lab paths (avoids SIPSorcery <c>FFmpegInit.Initialise</c> avdevice/avfilter RTLD on DLL dirs).</summary>
internal static class LabFFmpegBootstrap
{
    /// <summary>
    /// Serializes all calls to EnsureInitialized and ResetForTests.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Set only after registration is confirmed.
    /// </summary>
    private static bool _initialized;

    public static void EnsureInitialized(ILogger logger) => EnsureInitialized(null, logger);

    public static void EnsureInitialized(string? explicitPath, ILogger logger)
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }

            var resolved = BundledFFmpegLocator.TryResolve(explicitPath);
            // Bundled means the directory looks like an FFmpeg bin directory and lies under the
            // process or app base directory. It only changes the log line.
            var bundled = resolved is not null
                          && BundledFFmpegLocator.LooksLikeFFmpegBinDirectory(resolved)
                          && IsBundledRelativeToApp(resolved);

            try
            {
                // A whitespace-only resolved path counts as unresolved and takes the SIPSorcery
                // branch.
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    LabFFmpegNativeRegistration.InitialiseForEncodeDecode(
                        resolved.Trim(),
                        logger,
                        SIPSorceryMedia.FFmpeg.FfmpegLogLevelEnum.AV_LOG_ERROR);
                }
                else
                {
                    if (!SIPSorceryMedia.FFmpeg.FFmpegInit.EnsureBinariesRegistered())
                    {
                        SIPSorceryMedia.FFmpeg.FFmpegInit.Initialise(
                            SIPSorceryMedia.FFmpeg.FfmpegLogLevelEnum.AV_LOG_ERROR,
                            null,
                            logger);
                    }
                }
            }
            catch (Exception registrationEx)
            {
                throw new InvalidOperationException(MissingNativesMessage(), registrationEx);
            }

            // Confirms registration for both branches. The resolved-path branch reports as
            // registered because it sets SIPSorcery's flag through reflection.
            if (!SIPSorceryMedia.FFmpeg.FFmpegInit.EnsureBinariesRegistered())
            {
                throw new InvalidOperationException(MissingNativesMessage());
            }

            _initialized = true;
            logger.LogInformation(
                "FFmpeg native libraries registered for lab H.264/VP9 (pathConfigured={PathConfigured} bundled={Bundled}).",
                !string.IsNullOrWhiteSpace(resolved),
                bundled);
        }
    }

    /// <summary>
    /// Clears only this class's flag. SIPSorcery's registered state remains, so a resolved-path
    /// registration on the next call returns early.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _initialized = false;
        }
    }

    private static string MissingNativesMessage() =>
        "Lab H.264/VP9 requires FFmpeg shared libraries shipped with the Agent/Portable package. " +
        "Reinstall the product package, or set OBVAZA_RA_FFMPEG_PATH / RemoteAssist__LabFFmpegPath only as a lab override.";

    /// <summary>True when the bin directory sits under the host process or app base (release package), not an arbitrary lab override.</summary>
    private static bool IsBundledRelativeToApp(string path)
    {
        // Matches the path itself or anything below a root, ignoring case. With root C:\App,
        // C:\App\ffmpeg\bin matches. C:\AppData\ffmpeg does not, because a separator is appended
        // to the root before the prefix test. Any exception yields false.
        try
        {
            var full = Path.GetFullPath(path);
            var roots = new[]
            {
                Path.GetDirectoryName(Environment.ProcessPath),
                AppContext.BaseDirectory,
            };
            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                var r = Path.GetFullPath(root);
                if (full.Equals(r, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Headless/lab parse issues — treat as non-bundled.
        }

        return false;
    }
}
