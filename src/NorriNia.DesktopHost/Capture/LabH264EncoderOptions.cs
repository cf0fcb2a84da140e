namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Parses and resolves the DesktopHost lab H.264 encoder selector.
/// </summary>
internal static class LabH264EncoderOptions
{
    /// <summary>Environment variable for direct launch (recommended).</summary>
    public const string EnvObvazaRa = "OBVAZA_RA_H264_ENCODER";

    /// <summary>
    /// Environment variable for <c>Microsoft.Extensions.Configuration</c> / generic host launch.
    /// </summary>
    public const string EnvRemoteAssist = "RemoteAssist__LabH264Encoder";

    /// <summary>
    /// Precedence is an explicit kind, then overrideRaw, then OBVAZA_RA_H264_ENCODER, then
    /// RemoteAssist__LabH264Encoder. A whitespace-only value counts as unset and falls through to
    /// the next source.
    /// </summary>
    public static LabH264EncoderKind Resolve(LabH264EncoderKind? overrideKind = null, string? overrideRaw = null)
    {
        if (overrideKind.HasValue)
        {
            return overrideKind.Value;
        }

        var raw = FirstNonEmpty(
            overrideRaw,
            Environment.GetEnvironmentVariable(EnvObvazaRa),
            Environment.GetEnvironmentVariable(EnvRemoteAssist));
        // No source set at all defaults to FFmpeg.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return LabH264EncoderKind.FFmpeg;
        }

        // An unrecognised value throws instead of silently defaulting, so a typo cannot quietly
        // pick the other backend.
        if (!TryParse(raw, out var kind))
        {
            throw new InvalidOperationException(
                $"Unknown lab H.264 encoder backend '{raw.Trim()}'. " +
                $"Use FFmpeg (default) or MfHw via {EnvObvazaRa} / {EnvRemoteAssist}.");
        }

        return kind;
    }

    public static bool TryParse(string? value, out LabH264EncoderKind kind)
    {
        // Blank input parses as FFmpeg and reports success, matching the Resolve default.
        if (string.IsNullOrWhiteSpace(value))
        {
            kind = LabH264EncoderKind.FFmpeg;
            return true;
        }

        var normalized = value.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "ffmpeg":
            case "ff":
            case "sw":
                kind = LabH264EncoderKind.FFmpeg;
                return true;
            case "mf":
            case "hw":
            case "mfhw":
            case "mediafoundation":
                kind = LabH264EncoderKind.MfHw;
                return true;
            default:
                // kind is still assigned on failure because out parameters must be; callers must
                // check the return value.
                kind = LabH264EncoderKind.FFmpeg;
                return false;
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
