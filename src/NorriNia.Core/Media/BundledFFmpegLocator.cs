namespace NorriNia.Core.Media;

/// <summary>
/// Finds the FFmpeg shared-library folder: an explicit path, then the lab overrides
/// OBVAZA_RA_FFMPEG_PATH and RemoteAssist__LabFFmpegPath, then the folder shipped with the package.
/// </summary>
public static class BundledFFmpegLocator
{
    public const string EnvObvazaRa = "OBVAZA_RA_FFMPEG_PATH";
    public const string EnvRemoteAssist = "RemoteAssist__LabFFmpegPath";

    /// <summary>Name of the FFmpeg folder beside the program in the Agent/Portable package.</summary>
    public const string BundledFolderName = "ffmpeg";

    /// <summary>
    /// Returns the first configured path (a path to a file, such as ffmpeg.exe, gives its folder),
    /// else the bundled folder when it holds the libraries, else null.
    /// </summary>
    public static string? TryResolve(string? explicitPath)
    {
        foreach (var configured in new[]
                 {
                     explicitPath,
                     Environment.GetEnvironmentVariable(EnvObvazaRa),
                     Environment.GetEnvironmentVariable(EnvRemoteAssist),
                 })
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                var path = configured.Trim();
                return File.Exists(path) ? Path.GetDirectoryName(Path.GetFullPath(path)) : path;
            }
        }

        foreach (var candidate in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, BundledFolderName),
                     AppContext.BaseDirectory,
                 })
        {
            if (LooksLikeFFmpegBinDirectory(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>True when the folder holds the avcodec and avutil shared libraries.</summary>
    public static bool LooksLikeFFmpegBinDirectory(string path)
    {
        try
        {
            return Directory.Exists(path)
                && Directory.EnumerateFiles(path, "*avcodec*").Any()
                && Directory.EnumerateFiles(path, "*avutil*").Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
