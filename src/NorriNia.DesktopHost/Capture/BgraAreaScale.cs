/*
 * Resizes a tightly packed 4-byte-per-pixel buffer by box averaging: each destination pixel
 * averages every source pixel in its proportional rectangle, for all four channels. The buffer and
 * dimensions are replaced through the ref parameters. Invalid input sets both dimensions to zero
 * and leaves the buffer as it is, and a matching size returns at once.
 */
namespace NorriNia.DesktopHost.Capture;

internal static class BgraAreaScale
{
    public static void SoftScale(ref byte[] bgra, ref int width, ref int height, int dstW, int dstH)
    {
        if (dstW < 2 || dstH < 2 || width < 1 || height < 1 || bgra.Length < checked(width * height * 4))
        {
            width = 0;
            height = 0;
            return;
        }

        if (dstW == width && dstH == height)
        {
            return;
        }

        var src = bgra;
        var sw = width;
        var sh = height;
        var dst = new byte[checked(dstW * dstH * 4)];
        for (var y = 0; y < dstH; y++)
        {
            // Products are computed in long so that large row counts times the destination index
            // cannot overflow int.
            var y0 = (int)((long)y * sh / dstH);
            var y1 = (int)((long)(y + 1) * sh / dstH);
            // When enlarging, a span can be empty. It is widened to one source row: with sh 2 and
            // dstH 4, row 0 maps to [0, 1).
            if (y1 <= y0)
            {
                y1 = Math.Min(sh, y0 + 1);
            }

            for (var x = 0; x < dstW; x++)
            {
                var x0 = (int)((long)x * sw / dstW);
                var x1 = (int)((long)(x + 1) * sw / dstW);
                if (x1 <= x0)
                {
                    x1 = Math.Min(sw, x0 + 1);
                }

                long b = 0;
                long g = 0;
                long r = 0;
                long a = 0;
                var n = 0;
                for (var yy = y0; yy < y1; yy++)
                {
                    var row = yy * sw * 4;
                    for (var xx = x0; xx < x1; xx++)
                    {
                        var o = row + xx * 4;
                        b += src[o];
                        g += src[o + 1];
                        r += src[o + 2];
                        a += src[o + 3];
                        n++;
                    }
                }

                if (n == 0)
                {
                    n = 1;
                }

                var di = (y * dstW + x) * 4;
                // Integer division truncates the average, so 1 and 2 averaged give 1.
                dst[di] = (byte)(b / n);
                dst[di + 1] = (byte)(g / n);
                dst[di + 2] = (byte)(r / n);
                dst[di + 3] = (byte)(a / n);
            }
        }

        bgra = dst;
        width = dstW;
        height = dstH;
    }
}
