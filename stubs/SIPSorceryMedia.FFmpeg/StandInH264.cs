// Part of the SIPSorceryMedia.FFmpeg stand-in (package not served here): the bitstream of the
// stand-in codec. Each access unit is Annex B. A keyframe carries a parameter-set NAL (type 7)
// holding the picture size as two 16-bit big-endian values, then an IDR slice (type 5); other
// frames carry a non-IDR slice (type 1). A slice body holds luma samples of the picture, as many
// bytes as the bitrate gives one frame. No byte of a body is zero, so no start code appears inside.
namespace SIPSorceryMedia.FFmpeg;

internal static class StandInH264
{
    private const int NalSps = 7;
    private const int NalIdr = 5;
    private const int NalSlice = 1;

    public static byte[] BuildAccessUnit(byte[] bgra, int width, int height, int frameBytes, bool idr)
    {
        using var au = new MemoryStream();
        if (idr)
        {
            WriteNal(au, NalSps, [0x42, 0xE0, 0x1F, (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height]);
        }

        var body = new byte[Math.Max(16, frameBytes)];
        var pixels = Math.Max(1, width * height);
        for (var i = 0; i < body.Length; i++)
        {
            var p = (int)((long)i * pixels / body.Length) * 4;
            var luma = p + 2 < bgra.Length ? (bgra[p] * 25 + bgra[p + 1] * 129 + bgra[p + 2] * 66) >> 8 : 0;
            body[i] = (byte)Math.Max(1, luma);
        }

        WriteNal(au, idr ? NalIdr : NalSlice, body);
        return au.ToArray();
    }

    /// <summary>Reads the picture size from a parameter-set NAL and tells whether a slice follows.</summary>
    public static bool TryReadAccessUnit(byte[] au, ref (int Width, int Height) size, out bool hasSlice)
    {
        hasSlice = false;
        var found = false;
        for (var i = 0; i + 3 < au.Length; i++)
        {
            if (au[i] != 0 || au[i + 1] != 0 || au[i + 2] != 1)
            {
                continue;
            }

            var type = au[i + 3] & 0x1F;
            if (type == NalSps && i + 10 < au.Length)
            {
                size = ((au[i + 7] << 8) | au[i + 8], (au[i + 9] << 8) | au[i + 10]);
            }
            else if (type is NalIdr or NalSlice)
            {
                hasSlice = true;
            }

            found = true;
        }

        return found;
    }

    private static void WriteNal(Stream s, int type, byte[] body)
    {
        s.Write([0, 0, 0, 1, (byte)(0x60 | type)]);
        s.Write(body);
    }
}
