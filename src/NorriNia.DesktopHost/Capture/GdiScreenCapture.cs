/*
 * Captures a desktop rectangle into a top-down 32-bit BGRA byte array using GDI.
 * TryGetPrimaryDesktopRect reports the primary monitor's origin and size, and its outputs line up
 * with TryCapture's parameters. TryCapture copies that region with BitBlt from the screen DC into
 * a DIB section selected into a memory DC. It can optionally draw the cursor over the copy, then
 * copies the pixels out. The class keeps no state: each capture creates its own GDI objects and
 * releases them in its finally block.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorriNia.DesktopHost.Capture;

/// <summary>GDI BitBlt capture of the user's desktop.</summary>
internal static class GdiScreenCapture
{
    /// <summary>
    /// Raster operation for BitBlt that copies source pixels unchanged.
    /// </summary>
    private const int Srccopy = 0x00CC0020;
    private const uint DibRgbColors = 0;
    private const int BiRgb = 0;
    /// <summary>
    /// Indexes for GetSystemMetrics that return the primary screen's width and height in pixels.
    /// </summary>
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;
    /// <summary>
    /// Bit in CursorInfo.Flags that is set when the cursor is visible.
    /// </summary>
    private const int CursorShowing = 0x00000001;
    private const int DiNormal = 0x0003;

    /// <summary>
    /// Mirrors the Win32 BITMAPINFOHEADER field order. Sequential layout keeps it matching the
    /// native struct, and Size must carry its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public int Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>
    /// Header followed by a single color slot. With 32 bits per pixel and BI_RGB, no color table is
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public uint Colors;
    }

    /// <summary>
    /// Win32 CURSORINFO. Size must be set before GetCursorInfo, and ScreenX/ScreenY form its
    /// position point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public int ScreenX;
        public int ScreenY;
    }

    /// <summary>
    /// Win32 ICONINFO. GetIconInfo creates the Mask and Color bitmaps, and the caller has to delete
    /// them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public int XHotspot;
        public int YHotspot;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfo pbmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(
        IntPtr hdcDest,
        int xDest,
        int yDest,
        int width,
        int height,
        IntPtr hdcSrc,
        int xSrc,
        int ySrc,
        int rop);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    /// <summary>Returns the primary monitor's virtual-desktop rect.</summary>
    public static bool TryGetPrimaryDesktopRect(out int left, out int top, out int width, out int height)
    {
        left = 0;
        top = 0;
        // Metrics give only a size, so the origin starts at 0,0 as a fallback.
        width = GetSystemMetrics(SmCxScreen);
        height = GetSystemMetrics(SmCyScreen);
        // A zero size means metrics gave nothing usable, so Screen is never consulted.
        if (width < 1 || height < 1)
        {
            return false;
        }

        // Screen.PrimaryScreen bounds replace the metrics when they are non-empty, because they
        // also carry the origin. Any exception keeps the metrics values.
        try
        {
            var screen = Screen.PrimaryScreen;
            if (screen is not null)
            {
                var bounds = screen.Bounds;
                if (bounds.Width >= 1 && bounds.Height >= 1)
                {
                    left = bounds.X;
                    top = bounds.Y;
                    width = bounds.Width;
                    height = bounds.Height;
                }
            }
        }
        catch
        {
            // keep metrics fallback from origin
        }

        return width >= 1 && height >= 1;
    }

    public static bool TryCapture(
        int left,
        int top,
        int width,
        int height,
        out byte[] bgra,
        bool includeCursor = false)
    {
        bgra = Array.Empty<byte>();
        // Anything under 2x2 is rejected before any GDI handle is taken.
        if (width < 2 || height < 2)
        {
            return false;
        }

        // A null window gives the DC for the whole screen. It must be released on every path,
        // which the finally block does.
        var screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero)
        {
            return false;
        }

        var memDc = IntPtr.Zero;
        var dib = IntPtr.Zero;
        var oldObj = IntPtr.Zero;
        try
        {
            memDc = CreateCompatibleDC(screenDc);
            if (memDc == IntPtr.Zero)
            {
                return false;
            }

            // A negative height makes the DIB top-down, so row 0 is the top of the screen. At 32
            // bits per pixel, rows need no padding, and the stride is exactly width*4.
            var info = new BitmapInfo
            {
                Header = new BitmapInfoHeader
                {
                    Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = width,
                    Height = -height,
                    Planes = 1,
                    BitCount = 32,
                    Compression = BiRgb,
                },
            };

            // bits points at pixel memory owned by the DIB. It is only valid until DeleteObject
            // runs in the finally block.
            dib = CreateDIBSection(memDc, ref info, DibRgbColors, out var bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
            {
                return false;
            }

            // Selecting the DIB makes BitBlt draw into it. The previous object is kept so it can
            // be selected back before the DIB is deleted.
            oldObj = SelectObject(memDc, dib);
            // left/top are screen coordinates of the source, and the destination always starts at
            // 0,0.
            if (!BitBlt(memDc, 0, 0, width, height, screenDc, left, top, Srccopy))
            {
                return false;
            }

            // BitBlt does not include the cursor, so it is drawn onto the copy separately.
            if (includeCursor)
            {
                DrawCursor(memDc, left, top);
            }

            // Completes pending GDI drawing before the DIB memory is read directly.
            GdiFlush();
            // For 1920x1080 this is 1920*1080*4 = 8,294,400 bytes.
            var byteCount = width * height * 4;
            var pixels = new byte[byteCount];
            Marshal.Copy(bits, pixels, 0, byteCount);

            // Bytes 3, 7, 11, … are the alpha of each B,G,R,A pixel. GDI's alpha output is not
            // meaningful, so every pixel is made opaque.
            for (var i = 3; i < pixels.Length; i += 4)
            {
                pixels[i] = 255;
            }

            bgra = pixels;
            return true;
        }
        finally
        {
            // A bitmap still selected into a DC cannot be deleted, so the old object goes back in
            // first.
            if (oldObj != IntPtr.Zero && memDc != IntPtr.Zero)
            {
                SelectObject(memDc, oldObj);
            }

            if (dib != IntPtr.Zero)
            {
                DeleteObject(dib);
            }

            if (memDc != IntPtr.Zero)
            {
                DeleteDC(memDc);
            }

            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    /// <summary>
    /// Draws the current cursor into the memory DC, translating screen coordinates into the
    /// captured rect and backing off by the hotspot. For example, a cursor at (500,300) with
    /// left=100, top=0 and hotspot (10,10) is drawn at (390,290). A hidden cursor or a failed
    /// lookup draws nothing. If GetIconInfo fails, the hotspot is taken as 0,0.
    /// </summary>
    private static void DrawCursor(IntPtr memDc, int left, int top)
    {
        var cursorInfo = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref cursorInfo) || (cursorInfo.Flags & CursorShowing) == 0 || cursorInfo.Cursor == IntPtr.Zero)
        {
            return;
        }

        var hotX = 0;
        var hotY = 0;
        if (GetIconInfo(cursorInfo.Cursor, out var iconInfo))
        {
            hotX = iconInfo.XHotspot;
            hotY = iconInfo.YHotspot;
            if (iconInfo.Mask != IntPtr.Zero)
            {
                DeleteObject(iconInfo.Mask);
            }

            if (iconInfo.Color != IntPtr.Zero)
            {
                DeleteObject(iconInfo.Color);
            }
        }

        // Width and height of 0 make DrawIconEx use the cursor's own size.
        DrawIconEx(
            memDc,
            cursorInfo.ScreenX - left - hotX,
            cursorInfo.ScreenY - top - hotY,
            cursorInfo.Cursor,
            0,
            0,
            0,
            IntPtr.Zero,
            DiNormal);
    }
}
