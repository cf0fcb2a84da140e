/*
 * Lists the desktop-attached DXGI outputs of every adapter as monitor bounds, and later reopens
 * the adapter and output matching chosen bounds. EnumerateAttached walks adapters and outputs by
 * index until SharpDX throws and skips detached or empty outputs. It marks as primary the output
 * whose monitor handle equals the one Windows reports for point (0,0), or failing that the output
 * nearest the origin. OpenOutput repeats the walk and matches on left, top, width and height only;
 * it hands the match to the caller, who then owns both objects, and disposes every other one
 * itself.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SharpDX.DXGI;

namespace NorriNia.DesktopHost.Capture;

internal sealed class SharpDxOutputEnumerator : IDxgiOutputEnumerator
{
    /// <summary>
    /// Returns the handle of the monitor containing the point; the flag picks the primary monitor
    /// when none contains it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint dwFlags);

    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    public IReadOnlyList<LabMonitorBounds> EnumerateAttached(Factory1 factory)
    {
        // The primary monitor has its top-left at (0,0) in desktop coordinates, so this yields the
        // primary monitor's handle.
        var hPrimaryMonitor = MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);

        var result = new List<LabMonitorBounds>();
        // The walk ends at the first index where GetAdapter1 throws, which DXGI does past the last
        // adapter; any other SharpDX error ends it the same way.
        for (var adapterIdx = 0;; adapterIdx++)
        {
            Adapter1? adapter;
            try { adapter = factory.GetAdapter1(adapterIdx); }
            catch (SharpDX.SharpDXException) { break; }

            using (adapter)
            {
                for (var outputIdx = 0;; outputIdx++)
                {
                    Output? output;
                    try { output = adapter.GetOutput(outputIdx); }
                    catch (SharpDX.SharpDXException) { break; }

                    using (output)
                    {
                        var desc = output.Description;
                        if (!desc.IsAttachedToDesktop)
                        {
                            continue;
                        }

                        var rect = desc.DesktopBounds;
                        var width = rect.Right - rect.Left;
                        var height = rect.Bottom - rect.Top;
                        // Zero or negative sizes are skipped so no empty bounds reach callers.
                        if (width < 1 || height < 1)
                        {
                            continue;
                        }

                        var isPrimary = hPrimaryMonitor != IntPtr.Zero
                            && desc.MonitorHandle == hPrimaryMonitor;

                        // Every entry gets Index 0; OpenOutput reads Index only for its error
                        // message, never for matching.
                        result.Add(new LabMonitorBounds(
                            Index: 0,
                            Left: rect.Left,
                            Top: rect.Top,
                            Width: width,
                            Height: height,
                            IsPrimary: isPrimary));
                    }
                }
            }
        }

        // Fallback: if no output matched the primary monitor handle, mark the one closest to the origin as primary.
        if (result.Count > 0 && !result.Any(m => m.IsPrimary))
        {
            // Distance is |Left|+|Top|, ties broken by smaller Left then smaller Top; e.g.
            // (-1920,0) and (0,1080) both score 1920, and (-1920,0) wins.
            var closestToOrigin = result
                .OrderBy(m => Math.Abs(m.Left) + Math.Abs(m.Top))
                .ThenBy(m => m.Left)
                .ThenBy(m => m.Top)
                .First();

            for (var i = 0; i < result.Count; i++)
            {
                // Matched by bounds rather than reference; with identical bounds only the first
                // entry is flagged, and with builds a new record in place of the old one.
                if (result[i].Left == closestToOrigin.Left && result[i].Top == closestToOrigin.Top
                    && result[i].Width == closestToOrigin.Width && result[i].Height == closestToOrigin.Height)
                {
                    result[i] = result[i] with { IsPrimary = true };
                    break;
                }
            }
        }

        return result;
    }

    public (Adapter1 Adapter, Output Output) OpenOutput(Factory1 factory, LabMonitorBounds selected)
    {
        SharpDX.SharpDXException? lastEx = null;
        // lastEx is set only when the adapter walk ends, so the final exception carries that error
        // as its inner exception.
        for (var adapterIdx = 0;; adapterIdx++)
        {
            Adapter1? adapter;
            try { adapter = factory.GetAdapter1(adapterIdx); }
            catch (SharpDX.SharpDXException ex) { lastEx = ex; break; }

            try
            {
                for (var outputIdx = 0;; outputIdx++)
                {
                    Output? output;
                    try { output = adapter.GetOutput(outputIdx); }
                    catch (SharpDX.SharpDXException) { break; }

                    try
                    {
                        var desc = output.Description;
                        if (!desc.IsAttachedToDesktop)
                        {
                            output.Dispose();
                            continue;
                        }

                        var rect = desc.DesktopBounds;
                        var width = rect.Right - rect.Left;
                        var height = rect.Bottom - rect.Top;

                        // Requires exact equality of all four values; an output whose bounds
                        // changed since enumeration is not found.
                        if (rect.Left == selected.Left
                            && rect.Top == selected.Top
                            && width == selected.Width
                            && height == selected.Height)
                        {
                            // Returned undisposed; the caller owns and must dispose both.
                            return (adapter, output);
                        }

                        output.Dispose();
                    }
                    catch
                    {
                        // Any error disposes the current output before rethrowing; the outer catch
                        // does the same for the adapter.
                        output.Dispose();
                        throw;
                    }
                }
            }
            catch
            {
                adapter.Dispose();
                throw;
            }
            // An adapter whose outputs are exhausted without a match is released before moving on.
            adapter.Dispose();
        }

        // Reached only when no adapter had a matching attached output.
        throw new InvalidOperationException(
            $"DXGI Output not found for monitor index={selected.Index} bounds={selected.Width}x{selected.Height}.",
            lastEx);
    }
}
