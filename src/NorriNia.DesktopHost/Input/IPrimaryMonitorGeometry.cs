namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Bounds of the captured monitor in virtual-desktop pixels, read by the input controller to map
/// viewer coordinates onto the screen.
/// </summary>
internal interface IPrimaryMonitorGeometry
{
    (int Left, int Top, int Width, int Height) GetBounds();
}
