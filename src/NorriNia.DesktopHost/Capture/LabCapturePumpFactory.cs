using NorriNia.DesktopHost.Input;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost.Capture;

/// <summary>DXGI is the <b>default</b> lab raw-frame pump; WGC is opt-in.</summary>
internal static class LabCapturePumpFactory
{
    /// <summary>Create the raw-frame pump. DXGI is the default unless WGC is enabled through <see cref="LabWgcCaptureOptions"/>.</summary>
    public static ILabRawVideoPump Create(
        ILogger logger,
        int initialMonitorIndex = 0,
        MutableMonitorGeometry? geometry = null,
        bool? useWgcOverride = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // WGC is chosen only when the options enable it; the override wins when given, otherwise
        // DXGI with the requested monitor index and geometry.
        if (LabWgcCaptureOptions.IsEnabled(useWgcOverride))
        {
            logger.LogInformation("Lab capture pump=WGC (opt-in; primary-only). Presence banner still required.");
            // The WGC pump takes no monitor index or geometry, so those arguments are ignored on
            // this path.
            return new WgcPrimaryMonitorCapture(logger);
        }

        logger.LogInformation("Lab capture pump=DXGI (default).");
        return new DxgiPrimaryMonitorCapture(logger, initialMonitorIndex, geometry);
    }
}
