using SharpDX.DXGI;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Lists and opens the DXGI outputs the capture can duplicate.</summary>
internal interface IDxgiOutputEnumerator
{
    IReadOnlyList<LabMonitorBounds> EnumerateAttached(Factory1 factory);

    (Adapter1 Adapter, Output Output) OpenOutput(Factory1 factory, LabMonitorBounds selected);
}
