namespace NorriNia.Core.Media;

/// <summary>Cheap looks into encoded access units, without decoding them.</summary>
public static class MediaAccessUnitHints
{
    private const int H264NalIdr = 5;

    /// <summary>True when an Annex B H.264 access unit holds an IDR slice (nal_unit_type 5).</summary>
    public static bool LooksLikeH264Idr(byte[]? accessUnit)
    {
        if (accessUnit is null)
        {
            return false;
        }

        // A 3-byte start code also ends every 4-byte one, so one scan finds both.
        for (var i = 0; i + 3 < accessUnit.Length; i++)
        {
            if (accessUnit[i] == 0 && accessUnit[i + 1] == 0 && accessUnit[i + 2] == 1
                && (accessUnit[i + 3] & 0x1F) == H264NalIdr)
            {
                return true;
            }
        }

        return false;
    }
}
