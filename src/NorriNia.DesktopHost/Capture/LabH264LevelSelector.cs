namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Pure (no FFmpeg/native dependency) H.264 level selector and
/// constrained-baseline fmtp formatter.
///
/// WebRTC / FFmpeg fmtp uses lowercase hex on the wire: <c>42e0</c> + level hex,
/// e.g. Level 3.1 (level_idc=31) → <c>42e01f</c>.
/// </summary>
internal static class LabH264LevelSelector
{
    /// <summary>profile-level-id prefix for constrained baseline.</summary>
    public const string ConstrainedBaselinePrefix = "42e0";

    /// <summary>
    /// Returns H.264 level_idc for a coded frame size at target FPS.
    /// Values match libx264/libavcodec level identifiers (not "1.3"/"4.0" decimals).
    /// </summary>
    public static int SelectLevelIdc(int codedWidth, int codedHeight, int targetFps)
    {
        // Frame rates outside 1 to 60 are clamped, so 0 or negative never zeroes the rate check.
        var fps = Math.Clamp(targetFps, 1, 60);
        // H.264 MaxFS / MaxMBPS for levels 3.1 / 4.0 / 5.0 / 5.1.
        var mbs = ((codedWidth + 15) / 16) * ((codedHeight + 15) / 16);
        var mbPerSec = mbs * fps;

        // Both frame size and MB rate must fit. 1920x1080 at 30 fps is 244,800 MB/s and 8160 MBs,
        // so it gets level 40.
        if (mbs <= 3600 && mbPerSec <= 108_000)
        {
            return 31;
        }

        if (mbs <= 8192 && mbPerSec <= 245_760)
        {
            return 40;
        }

        if (mbs <= 22080 && mbPerSec <= 589_824)
        {
            return 50;
        }

        // Anything larger than the 50 limits still reports 51; there is no higher tier and no
        // error.
        return 51;
    }

    /// <summary>
    /// Builds the SDP <c>fmtp=</c> value for <c>H264/90000</c> constrained baseline.
    /// profile-level-id uses the same lowercase hex as the wire string (e.g. 42e01f).
    /// </summary>
    public static string BuildConstrainedBaselineFmtp(int codedWidth, int codedHeight, int targetFps)
    {
        var level = SelectLevelIdc(codedWidth, codedHeight, targetFps);
        // Two-digit lowercase hex: 31 becomes 1f and 40 becomes 28, giving 42e01f and 42e028.
        var levelHex = level.ToString("x2");
        return "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=" + ConstrainedBaselinePrefix + levelHex;
    }

    /// <summary>MPEG-2 format token for log backward compatibility (31/40/50/51).</summary>
    public static int ToMpeg2LevelToken(int levelIdc)
    {
        // Identity mapping; every input, listed or not, comes back unchanged.
        return levelIdc switch
        {
            31 => 31,
            40 => 40,
            50 => 50,
            51 => 51,
            _ => levelIdc,
        };
    }
}
