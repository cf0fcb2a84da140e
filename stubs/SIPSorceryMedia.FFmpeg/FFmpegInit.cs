// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegInit (package not served here). The stand-in codec
// is managed code, so registering needs no native FFmpeg libraries.
using Microsoft.Extensions.Logging;

namespace SIPSorceryMedia.FFmpeg;

public enum FfmpegLogLevelEnum
{
    AV_LOG_ERROR = 16,
}

public static class FFmpegInit
{
    // Read and set by name through reflection by the DesktopHost's own native registration.
    private static bool registered;
    private static ILogger? logger;

    /// <summary>True once the codec libraries are registered.</summary>
    public static bool EnsureBinariesRegistered() => registered;

    /// <summary>Registers the codec; the library path is not needed by the managed stand-in codec.</summary>
    public static void Initialise(FfmpegLogLevelEnum? logLevel, string? libPath, ILogger? logger)
    {
        FFmpegInit.logger = logger;
        registered = true;
        FFmpegInit.logger?.LogDebug("Stand-in FFmpeg codec registered logLevel={LogLevel} libPath={LibPath}.", logLevel, libPath);
    }
}
