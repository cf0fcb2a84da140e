/*
 * Grabs the current screen through GDI as a top-down 32-bit pixel buffer. It reads the screen DC's
 * native size and lets SecureHostFrameSection.TryComputeFrameSize pick the output size. It draws
 * the screen into a memory bitmap with BitBlt when the sizes are equal and with StretchBlt
 * otherwise, then copies the bits out with GetDIBits. Every failure, including an exception,
 * yields the default result with Ok false, and nested finally blocks release the bitmap, the
 * memory DC and the screen DC in that order.
 */
using System.Runtime.InteropServices;
using NorriNia.Core.Consent;

namespace NorriNia.SecureHost;

/// <summary>
/// BGRA32 DIB via GDI from the winlogon/Default consent desktop.
/// </summary>
internal static class SecureHostGdiFrameCapture
{
    /// <summary>
    /// SetLastError is set on these imports, but the capture code judges success only by return
    /// values.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, uint rop);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool StretchBlt(
        nint hdcDest,
        int xDest,
        int yDest,
        int wDest,
        int hDest,
        nint hdcSrc,
        int xSrc,
        int ySrc,
        int wSrc,
        int hSrc,
        uint rop);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(nint hdc, int index);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDIBits(
        nint hdc,
        nint hbmp,
        uint uStartScan,
        uint cScanLines,
        byte[] lpvBits,
        ref BITMAPINFOHEADER lpbmi,
        uint uUsage);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Sequential layout mirrors the Win32 BITMAPINFOHEADER; biSize is filled from Marshal.SizeOf
    /// so GDI reads the right header size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// The default value, with Ok false and a null buffer, is the failure result.
    /// </summary>
    public readonly record struct CaptureResult(
        bool Ok,
        byte[]? Bgra,
        int Width,
        int Height,
        int Stride,
        int NativeWidth,
        int NativeHeight);

    /// <summary>
    /// Capture current Default desktop (input desktop must already be SYSTEM/Default).
    /// Size: DC physical via HORZRES/VERTRES, virtual screen metrics as fallback.
    /// Stretch only when the computed frame size differs from native. Clears the buffer if GetDIBits fails.
    /// </summary>
    public static CaptureResult TryCaptureFrame()
    {
        nint hdcScreen = 0;
        try
        {
            // A null window handle gives a DC for the whole screen.
            hdcScreen = GetDC(0);
            if (hdcScreen == 0)
            {
                return default;
            }
            var phys = GetPhysicalDisplaySize(hdcScreen);
            // When the shared size rules return false, no frame is captured.
            if (!SecureHostFrameSection.TryComputeFrameSize(phys.W, phys.H, out var w, out var h))
            {
                return default;
            }
            var stride = w * SecureHostFrameSection.BytesPerPixel;
            var memDc = CreateCompatibleDC(hdcScreen);
            if (memDc == 0)
            {
                return default;
            }
            try
            {
                // The bitmap is made compatible with the screen DC rather than the memory DC,
                // because a fresh memory DC holds a one-pixel monochrome bitmap and would give a
                // monochrome result.
                var hBmp = CreateCompatibleBitmap(hdcScreen, w, h);
                if (hBmp == 0)
                {
                    return default;
                }
                try
                {
                    var oldBmp = SelectObject(memDc, hBmp);
                    bool blitOk;
                    // Example: a 1920×1080 screen with a computed size of 1920×1080 uses a plain
                    // BitBlt; if the computed size were 1280×720, StretchBlt would scale the full
                    // native area into it.
                    if (w == phys.W && h == phys.H)
                    {
                        blitOk = BitBlt(memDc, 0, 0, w, h, hdcScreen, 0, 0, SrcCopy);
                    }
                    else
                    {
                        // COLORONCOLOR drops eliminated rows and columns instead of blending them.
                        SetStretchBltMode(memDc, ColorOnColor);
                        blitOk = StretchBlt(
                            memDc,
                            0,
                            0,
                            w,
                            h,
                            hdcScreen,
                            0,
                            0,
                            phys.W,
                            phys.H,
                            SrcCopy);
                    }
                    // The original bitmap is put back before GetDIBits, since GDI requires that a
                    // bitmap not be selected into a DC while its bits are read.
                    SelectObject(memDc, oldBmp);
                    if (!blitOk)
                    {
                        return default;
                    }
                    var bgra = new byte[stride * h];
                    // A negative height asks for a top-down DIB, so row 0 of the buffer is the top
                    // of the screen; 32 bits with BI_RGB means uncompressed pixels.
                    var info = new BITMAPINFOHEADER
                    {
                        biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                        biWidth = w,
                        biHeight = -h,
                        biPlanes = 1,
                        biBitCount = 32,
                        biCompression = BI_RGB,
                    };
                    // GetDIBits returns the number of scan lines copied, so zero means failure.
                    if (GetDIBits(memDc, hBmp, 0, (uint)h, bgra, ref info, DIB_RGB_COLORS) == 0)
                    {
                        Array.Clear(bgra, 0, bgra.Length);
                        return default;
                    }
                    // The native size is returned along with the output size so the caller can
                    // tell whether the frame was scaled.
                    return new CaptureResult(true, bgra, w, h, stride, phys.W, phys.H);
                }
                finally
                {
                    // This runs on every path once the bitmap exists, including the early failure
                    // returns.
                    DeleteObject(hBmp);
                }
            }
            finally
            {
                DeleteDC(memDc);
            }
        }
        catch
        {
            return default;
        }
        finally
        {
            if (hdcScreen != 0)
            {
                ReleaseDC(0, hdcScreen);
            }
        }
    }

    /// <summary>
    /// Prefers the screen DC's HORZRES and VERTRES; if either is zero or negative, it uses the
    /// virtual-screen size from GetSystemMetrics, which spans all monitors.
    /// </summary>
    private static (int W, int H) GetPhysicalDisplaySize(nint hdcScreen)
    {
        var w = GetDeviceCaps(hdcScreen, HorzRes);
        var h = GetDeviceCaps(hdcScreen, VertRes);
        if (w <= 0 || h <= 0)
        {
            w = GetSystemMetrics(SM_CXVIRTUALSCREEN);
            h = GetSystemMetrics(SM_CYVIRTUALSCREEN);
        }
        return (w, h);
    }

    // GDI constants
    private const uint SrcCopy = 0x00CC0020;
    private const int ColorOnColor = 3;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;
    private const int HorzRes = 8;
    private const int VertRes = 10;
}
