using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Thread-safe primary monitor bounds, starting at 1920x1080 at (0,0) until a valid reading
/// replaces them.
/// </summary>
internal sealed class MutableMonitorGeometry : IPrimaryMonitorGeometry
{
    private readonly object _gate = new();
    private int _width = 1920;
    private int _height = 1080;
    private int _left;
    private int _top;

    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public MutableMonitorGeometry()
    {
        SeedFromWin32Primary();
    }

    public void SeedFromWin32Primary()
    {
        var w = GetSystemMetrics(SmCxScreen);
        var h = GetSystemMetrics(SmCyScreen);
        // Non-positive metrics, as on a desktop without a screen, keep the current bounds.
        if (w < 1 || h < 1)
        {
            return;
        }

        var (left, top) = ResolvePrimaryOrigin();
        SetBounds(left, top, w, h);
    }

    public void SetBounds(int left, int top, int width, int height)
    {
        // Invalid sizes are ignored so bounds stay at least 1x1.
        if (width < 1 || height < 1)
        {
            return;
        }

        lock (_gate)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }
    }

    /// <summary>
    /// Replaces only the size; the origin is read under the lock and written back unchanged.
    /// </summary>
    public void ApplySecureHostNativeSize(int nativeWidth, int nativeHeight)
    {
        if (nativeWidth < 1 || nativeHeight < 1)
        {
            return;
        }

        lock (_gate)
        {
            // Written under the same lock (SetBounds takes it again), so no update of the origin
            // lands between the read and the write.
            SetBounds(_left, _top, nativeWidth, nativeHeight);
        }
    }

    public (int Width, int Height) GetSize()
    {
        lock (_gate)
        {
            return (_width, _height);
        }
    }

    public (int Left, int Top) GetOrigin()
    {
        lock (_gate)
        {
            return (_left, _top);
        }
    }

    /// <summary>
    /// One lock, so origin and size always come from the same update.
    /// </summary>
    public (int Left, int Top, int Width, int Height) GetBounds()
    {
        lock (_gate)
        {
            return (_left, _top, _width, _height);
        }
    }

    private static (int Left, int Top) ResolvePrimaryOrigin()
    {
        try
        {
            var primary = Screen.PrimaryScreen;
            if (primary is not null)
            {
                return (primary.Bounds.X, primary.Bounds.Y);
            }
        }
        catch
        {
            // Non-interactive / WinLogon / secure desktop — primary Screen may be unavailable to the inject process.
        }

        return (0, 0);
    }
}
