/*
 * Sets FFmpeg.AutoGen's root path and calls two version functions to force the native libraries to
 * load. It then marks SIPSorcery's FFmpegInit as registered by writing its private static
 * registered field through reflection. The logger is also written into FFmpegInit's private logger
 * field on every call. Registration runs under a lock, and once the flag reads true, only the log
 * level is applied.
 */
using System.Reflection;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Registers FFmpeg for H.264 encode/decode without SIPSorcery's avdevice/avfilter registration path.
/// SIPSorceryMedia.FFmpeg 12.x calls <c>avdevice_register_all</c> and <c>avfilter_register_all</c> when
/// registering a bin directory, which can RTLD-fail on valid BtbN lite shared DLL sets.
/// </summary>
internal static class LabFFmpegNativeRegistration
{
    /// <summary>
    /// Looked up once. If the field is absent, IsRegistered returns false, and registration throws
    /// after the libraries load.
    /// </summary>
    private static readonly FieldInfo? RegisteredField = typeof(FFmpegInit).GetField(
        "registered",
        BindingFlags.NonPublic | BindingFlags.Static);

    private static readonly FieldInfo? LoggerField = typeof(FFmpegInit).GetField(
        "logger",
        BindingFlags.NonPublic | BindingFlags.Static);

    private static readonly object Gate = new();

    public static void InitialiseForEncodeDecode(
        string libPath,
        ILogger logger,
        FfmpegLogLevelEnum? logLevel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libPath);

        var trimmedPath = libPath.Trim();
        if (!Directory.Exists(trimmedPath))
        {
            throw new DirectoryNotFoundException($"FFmpeg library path not found: {trimmedPath}");
        }

        LoggerField?.SetValue(null, logger);

        lock (Gate)
        {
            if (IsRegistered())
            {
                ApplyLogLevel(logLevel);
                return;
            }

            ffmpeg.RootPath = trimmedPath;
            // Makes a missing native function throw when it is bound rather than failing later.
            DynamicallyLoadedBindings.ThrowErrorIfFunctionNotFound = true;

            // Touch loaded native libs (minimal subset). Do NOT call avdevice_register_all /
            // avfilter_register_all — SIPSorceryMedia.FFmpeg bins can RTL-fail on valid BtbN sets.
            _ = ffmpeg.av_version_info();
            // These calls are what load the libraries. If they throw, the registered flag is never
            // set.
            _ = ffmpeg.avcodec_version();

            if (RegisteredField is null)
            {
                throw new InvalidOperationException(
                    "SIPSorceryMedia.FFmpeg.FFmpegInit.registered field missing; cannot complete native registration.");
            }

            // Set only after the libraries have loaded, so a failed load leaves FFmpegInit
            // unregistered.
            RegisteredField.SetValue(null, true);

            ApplyLogLevel(logLevel);
            logger.LogInformation("FFmpeg binaries path set to: {Path} (encode/decode registration; avdevice/avfilter not required).", trimmedPath);
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("FFmpeg version info: {VersionInfo}", ffmpeg.av_version_info());
            }
        }
    }

    /// <summary>
    /// Reports false if the field is missing or holds anything other than true.
    /// </summary>
    private static bool IsRegistered()
    {
        if (RegisteredField is null)
        {
            return false;
        }

        var value = RegisteredField.GetValue(null);
        return value is bool b && b;
    }

    private static void ApplyLogLevel(FfmpegLogLevelEnum? logLevel)
    {
        if (logLevel.HasValue)
        {
            ffmpeg.av_log_set_level((int)logLevel.Value);
        }
    }
}
