namespace NorriNia.DesktopHost.Capture;

/// <summary>Normalises an H.264 access unit to Annex B (start-code delimited NAL units).</summary>
internal static class LabH264AnnexB
{
    /// <summary>
    /// Input that already starts with a start code is returned as is; 4-byte length-prefixed
    /// (AVCC) NAL units are rewritten with 4-byte start codes. Anything else is returned unchanged.
    /// </summary>
    public static byte[] EnsureAnnexB(byte[] accessUnit)
    {
        ArgumentNullException.ThrowIfNull(accessUnit);
        if (accessUnit.Length < 4
            || (accessUnit[0] == 0 && accessUnit[1] == 0 && (accessUnit[2] == 1 || (accessUnit[2] == 0 && accessUnit[3] == 1))))
        {
            return accessUnit;
        }

        // Every length must fit in what is left, or the input is not AVCC.
        for (var pos = 0; pos < accessUnit.Length;)
        {
            if (accessUnit.Length - pos < 4)
            {
                return accessUnit;
            }

            var len = (accessUnit[pos] << 24) | (accessUnit[pos + 1] << 16) | (accessUnit[pos + 2] << 8) | accessUnit[pos + 3];
            if (len <= 0 || len > accessUnit.Length - pos - 4)
            {
                return accessUnit;
            }

            pos += 4 + len;
        }

        var annexB = (byte[])accessUnit.Clone();
        for (var pos = 0; pos < annexB.Length;)
        {
            var len = (annexB[pos] << 24) | (annexB[pos + 1] << 16) | (annexB[pos + 2] << 8) | annexB[pos + 3];
            annexB[pos] = 0;
            annexB[pos + 1] = 0;
            annexB[pos + 2] = 0;
            annexB[pos + 3] = 1;
            pos += 4 + len;
        }

        return annexB;
    }
}
