namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Video codec preference string on the <c>video.setup</c> wire (<c>v</c> = 2).
/// Service → Host; optional Host → Controller ACK later.
/// </summary>
public static class LabVideoCodecWire
{
    /// <summary>Wire profile name for VP9 (lowercase, stable).</summary>
    public const string Vp9 = "vp9";

    /// <summary>Wire profile name for H.264.</summary>
    public const string H264 = "h264";

    /// <summary>Wire profile name: choose by live-session probe.</summary>
    public const string Auto = "auto";

    /// <summary>Legacy v1 / deprecated wire value; treated as <see cref="Vp9"/>.</summary>
    public const string Vp8Legacy = "vp8";

    public static string ToWire(LabVideoCodecKind codec)
    {
        // Any value other than H264 or Auto, including an undefined enum value, is written as vp9.
        return codec switch
        {
            LabVideoCodecKind.H264 => H264,
            LabVideoCodecKind.Auto => Auto,
            _ => Vp9,
        };
    }

    /// <summary>
    /// Parses a wire or config string; null, empty, or unknown values yield <see cref="LabVideoCodecKind.Vp9"/>.
    /// </summary>
    public static bool TryParse(string? value, out LabVideoCodecKind codec)
    {
        // A blank value counts as a valid choice of VP9 and returns true, unlike an unknown value.
        if (string.IsNullOrWhiteSpace(value))
        {
            codec = LabVideoCodecKind.Vp9;
            return true;
        }

        var trimmed = value.Trim();
        // The vp8 spellings map to VP9 because the legacy value is treated as VP9. Comparison
        // already ignores case, so the capitalised variants are redundant but harmless.
        if (trimmed.Equals(Vp9, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Vp9", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals(Vp8Legacy, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Vp8", StringComparison.OrdinalIgnoreCase))
        {
            codec = LabVideoCodecKind.Vp9;
            return true;
        }

        if (trimmed.Equals(H264, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("H264", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("H.264", StringComparison.OrdinalIgnoreCase))
        {
            codec = LabVideoCodecKind.H264;
            return true;
        }

        if (trimmed.Equals(Auto, StringComparison.OrdinalIgnoreCase))
        {
            codec = LabVideoCodecKind.Auto;
            return true;
        }

        // An unknown value still sets VP9 but returns false, so a caller can tell a typo from a
        // deliberate default.
        codec = LabVideoCodecKind.Vp9;
        return false;
    }

    /// <summary>Config / CLI default: empty or invalid to VP9.</summary>
    public static LabVideoCodecKind ParseConfigOrDefault(string? value)
    {
        // Same result as TryParse's out value. This only drops the success flag.
        return TryParse(value, out var parsed) ? parsed : LabVideoCodecKind.Vp9;
    }
}
