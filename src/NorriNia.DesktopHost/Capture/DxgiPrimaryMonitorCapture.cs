using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using NorriNia.DesktopHost.Input;
using Microsoft.Extensions.Logging;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.DXGI.Resource;
using ResultCode = SharpDX.DXGI.ResultCode;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// DXGI Desktop Duplication capture of the selected monitor, with GDI BitBlt fallback.
/// </summary>
internal sealed class DxgiPrimaryMonitorCapture : ILabRawVideoPump, IAsyncDisposable, ILabMonitorSwitchable, ICursorFreeDesktopTap, IDesktopCaptureAccessLostSource
{
    public const int MaxWidth = CaptureSoftScale.AbsoluteMaxWidth;
    public const int TargetFps = 12;
    private static TimeSpan MinFrameInterval => CaptureSoftScale.MinFrameInterval;
    private const int AcquireTimeoutMs = 80;

    private static readonly TimeSpan GdiOnlyFailLogInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger _logger;
    private readonly MutableMonitorGeometry? _geometry;
    private readonly IDxgiOutputEnumerator _outputs;

    private readonly object _lifecycleGate = new();
    // Held by the capture loop while it uses its snapshot of the duplication, device, staging
    // texture and frame cache, and by a monitor switch while it replaces them; always taken
    // before _lifecycleGate.
    private readonly object _frameGate = new();
    // Set when recreating the duplication after access was lost failed, so the loop retries it.
    private bool _recreatePending;
    private Device? _d3dDevice;
    private DeviceContext? _d3dContext;
    private OutputDuplication? _duplication;
    private Texture2D? _staging;
    private Thread? _captureThread;
    private CancellationTokenSource? _loopCts;
    private DateTimeOffset _lastEmittedUtc = DateTimeOffset.MinValue;
    private long _acquiredFrames;
    private long _emittedFrames;
    private long _pointerOnlyEmits;
    private bool _started;
    private bool _disposed;

    private int _selectedIndex;
    private LabMonitorBounds[] _monitors = Array.Empty<LabMonitorBounds>();

    /// <summary>
    /// Last soft-scaled desktop BGRA, reused for emits without a new desktop frame.
    /// </summary>
    private byte[]? _cachedDesktopBgra;
    private int _cachedW;
    private int _cachedH;
    /// <summary>Native desktop raster from the last desktop refresh; quality changes rescale from this.</summary>
    private int _nativeW;
    private int _nativeH;
    private byte[]? _nativeDesktopBgra;
    private int _appliedQualityGeneration = -1;

    private CachedPointerShape _pointerShape = new(0, 0, 0, 0, 0, 0, Array.Empty<byte>());
    private int _pointerX;
    private int _pointerY;
    private bool _pointerVisible;
    private bool _pointerShapeWarned;

    /// <summary>Throttles logging of failed gdi-only BitBlt refreshes.</summary>
    private DateTimeOffset _lastGdiOnlyFailLogUtc = DateTimeOffset.MinValue;

    /// <summary>True after DXGI returns a black/empty desktop: frames come from GDI BitBlt instead.</summary>
    private bool _gdiFallback;

    /// <summary>True when EnumOutputs is empty — capture uses GDI BitBlt only.</summary>
    private bool _dxgiCatalogEmpty;

    /// <summary>Gdi-only mode: log first successful BitBlt refresh only (no per-frame logging).</summary>
    private bool _gdiOnlyFirstRefreshLogged;

    /// <summary>True when a desktop update was throttled and should be emitted at the next MinFrameInterval slot.</summary>
    private bool _pendingDesktopEmit;

    public DxgiPrimaryMonitorCapture(ILogger logger, int initialMonitorIndex = 0, MutableMonitorGeometry? geometry = null)
        : this(logger, new SharpDxOutputEnumerator(), initialMonitorIndex, geometry)
    {
    }

    internal DxgiPrimaryMonitorCapture(
        ILogger logger,
        IDxgiOutputEnumerator outputs,
        int initialMonitorIndex = 0,
        MutableMonitorGeometry? geometry = null)
    {
        _logger = logger;
        _outputs = outputs ?? throw new ArgumentNullException(nameof(outputs));
        _geometry = geometry;
        // Negative indices are clamped to 0. Indices that are too large are caught later by the
        // validity check at start.
        _selectedIndex = initialMonitorIndex < 0 ? 0 : initialMonitorIndex;
    }

    public int SelectedMonitorIndex
    {
        get { lock (_lifecycleGate) return _selectedIndex; }
    }

    public event Action<LabRawVideoFrame>? FrameArrived;
    public event Action<LabRawVideoFrame, int, int>? CursorFreeDesktopArrived;
    public event Action? DesktopCaptureAccessLost;

    public IReadOnlyList<LabMonitorBounds> GetMonitors()
    {
        lock (_lifecycleGate)
        {
            // The catalog is enumerated lazily only when empty. A failure yields an empty list
            // instead of throwing to callers.
            if (_monitors.Length == 0 && !_disposed)
            {
                try { RefreshMonitorCatalogUnlocked(); }
                catch { return Array.Empty<LabMonitorBounds>(); }
            }

            // A clone is returned so callers cannot mutate the internal array.
            return _monitors.Length == 0 ? Array.Empty<LabMonitorBounds>() : (LabMonitorBounds[])_monitors.Clone();
        }
    }

    public bool TrySwitchMonitor(int monitorIndex)
    {
        lock (_frameGate)
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_started)
            {
                _logger.LogWarning("Ignoring monitor switch: capture not started.");
                return false;
            }

            if (!LabMonitorCatalog.IsValidIndex(monitorIndex, _monitors.Length))
            {
                _logger.LogWarning(
                    "Rejecting monitor switch: index={Index} count={Count} (fail-closed).",
                    monitorIndex,
                    _monitors.Length);
                return false;
            }

            // Selecting the current monitor again is a no-op only when duplication is live.
            // Otherwise it proceeds to rebuild.
            if (monitorIndex == _selectedIndex && _duplication != null)
                return true;

            var previous = _selectedIndex;
            try
            {
                _selectedIndex = monitorIndex;
                RecreateDuplicationUnlocked();
                ClearFrameCacheUnlocked();
                PublishGeometryUnlocked();
                _logger.LogInformation(
                    "DXGI capture switched to monitor index={Index} size={Width}x{Height}.",
                    _selectedIndex,
                    _monitors[_selectedIndex].Width,
                    _monitors[_selectedIndex].Height);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DXGI monitor switch failed index={Index} (fail-closed).", monitorIndex);
                _selectedIndex = previous;
                try
                {
                    RecreateDuplicationUnlocked();
                    ClearFrameCacheUnlocked();
                    PublishGeometryUnlocked();
                }
                catch (Exception restoreEx)
                {
                    _logger.LogWarning(restoreEx,
                        "DXGI monitor switch restore failed index={Index}; capture disarmed (fail-closed).",
                        previous);
                    DisposeDuplicationUnlocked();
                    ClearFrameCacheUnlocked();
                }

                return false;
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_lifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started)
                return Task.CompletedTask;

            try
            {
                CreateDeviceAndDuplicationUnlocked();
                _loopCts = new CancellationTokenSource();
                var token = _loopCts.Token;
                _captureThread = new Thread(() => CaptureLoop(token))
                {
                    IsBackground = true,
                    Name = "OBVAZA.DxgiCapture.Loop",
                };
                // _started is set before the thread starts, because the loop's first check in
                // TryAcquireAndEmit returns false while not started.
                _started = true;
                _captureThread.Start();
                _logger.LogInformation(
                    "DXGI monitor capture started index={Index} count={Count} (soft max width={MaxWidth}, target fps≈{Fps}).",
                    _selectedIndex,
                    _monitors.Length,
                    CaptureSoftScale.EffectiveMaxWidth,
                    CaptureSoftScale.TargetFps);
            }
            catch
            {
                // A failed start releases any partially created device or duplication, so a later
                // StartAsync begins clean.
                _started = false;
                CleanupUnlocked();
                throw;
            }
        }

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Thread? threadToJoin;
        CancellationTokenSource? ctsToDispose;
        lock (_lifecycleGate)
        {
            if (!_started)
                return Task.CompletedTask;

            // The thread and token source are detached under the lock, but cancel and join happen
            // outside it. The loop takes the same lock and would otherwise block the join.
            ctsToDispose = _loopCts;
            threadToJoin = _captureThread;
            _loopCts = null;
            _captureThread = null;
            _started = false;
        }

        try
        {
            ctsToDispose?.Cancel();
        }
        catch
        {
        }

        // A join is skipped when StopAsync runs on the capture thread itself, for example from an
        // event handler, because it would deadlock.
        if (threadToJoin != null && !ReferenceEquals(threadToJoin, Thread.CurrentThread))
        {
            if (!threadToJoin.Join(TimeSpan.FromSeconds(3)))
                _logger.LogWarning("DXGI capture loop did not stop within timeout.");
        }

        // Cleanup runs after the loop has stopped or timed out, so device objects are not disposed
        // while the loop normally holds them. After a timeout this is not guaranteed.
        lock (_lifecycleGate)
        {
            CleanupUnlocked();
            _logger.LogInformation("DXGI primary-monitor capture stopped.");
        }

        ctsToDispose?.Dispose();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        lock (_lifecycleGate)
        {
            // Disposed is set after stopping, so StopAsync's cleanup still runs normally.
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }

    private void CaptureLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                bool emitted;
                lock (_frameGate)
                {
                    emitted = TryAcquireAndEmit(token);
                }

                if (!emitted)
                {
                    bool noDuplication;
                    lock (_lifecycleGate)
                    {
                        noDuplication = _duplication == null;
                    }

                    // A recreate that failed after access was lost is retried through the
                    // access-lost path below until it succeeds.
                    if (noDuplication && _recreatePending)
                        throw new SharpDX.SharpDXException(ResultCode.AccessLost);

                    // Sleeping happens only when there is no duplication. With duplication
                    // present, the acquire timeout already paces the loop, so no extra delay is
                    // needed.
                    if (noDuplication)
                    {
                        // The sleep is never shorter than 16 ms, so that a tiny frame interval
                        // cannot spin the CPU.
                        var sleepMs = (int)MinFrameInterval.TotalMilliseconds;
                        if (sleepMs < 16)
                            sleepMs = 16;
                        try { Thread.Sleep(sleepMs); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (SharpDX.SharpDXException sdxe) when (IsAccessLost(sdxe))
            {
                _logger.LogWarning("DXGI OutputDuplication ACCESS_LOST; recreating.");
                // The event is raised before recreating, so listeners learn of lost access (for
                // example a secure desktop) even if recreation keeps failing.
                RaiseDesktopCaptureAccessLost();
                try
                {
                    lock (_lifecycleGate)
                    {
                        // This stops rebuilding after stop or dispose, so resources released by
                        // cleanup are not resurrected.
                        if (_disposed || token.IsCancellationRequested)
                            break;
                        RecreateDuplicationUnlocked();
                    }
                }
                catch (Exception recreate)
                {
                    _recreatePending = true;
                    _logger.LogWarning(recreate,
                        "DXGI duplication recreate failed; retrying (UAC/Winlogon may recover).");
                    RaiseDesktopCaptureAccessLost();
                    try { Thread.Sleep(200); } catch { }
                }
            }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested)
                    break;
                _logger.LogWarning(ex, "DXGI capture loop error.");
                try { Thread.Sleep(50); } catch { }
            }
        }
    }

    private bool TryAcquireAndEmit(CancellationToken token)
    {
        OutputDuplication? duplication;
        Device? device;
        DeviceContext? context;
        LabMonitorBounds bounds;
        bool gdiOnly;
        // The resources are snapshotted under the lock, and the lock is released before the
        // blocking acquire so stop calls are not held for up to AcquireTimeoutMs; a monitor
        // switch waits on _frameGate, which the loop holds around this call.
        lock (_lifecycleGate)
        {
            if (_disposed || !_started || !LabMonitorCatalog.IsValidIndex(_selectedIndex, _monitors.Length))
                return false;
            bounds = _monitors[_selectedIndex];
            // Gdi-only mode applies only while the output catalog is empty and no duplication
            // exists. Otherwise missing device objects mean capture is not armed yet.
            gdiOnly = _dxgiCatalogEmpty && _duplication == null;
            if (!gdiOnly
                && (_duplication == null || _d3dDevice == null || _d3dContext == null))
                return false;
            duplication = _duplication;
            device = _d3dDevice;
            context = _d3dContext;
        }

        // This runs before any capture so a quality change reshapes the cached frame even when the
        // desktop is idle.
        TryRescaleCachedDesktopForQualityChange();

        if (gdiOnly)
        {
            if (DateTimeOffset.UtcNow - _lastEmittedUtc < MinFrameInterval)
                return false;
            var gdiOk = TryRefreshDesktopFromGdi(bounds);
            if (!gdiOk && _cachedDesktopBgra == null)
            {
                var now = DateTimeOffset.UtcNow;
                if (now - _lastGdiOnlyFailLogUtc >= GdiOnlyFailLogInterval)
                {
                    _lastGdiOnlyFailLogUtc = now;
                    _logger.LogWarning(
                        "GDI BitBlt refresh failed (gdi-only catalog); no cached frame. bounds L={Left} T={Top} {Width}x{Height}.",
                        bounds.Left,
                        bounds.Top,
                        bounds.Width,
                        bounds.Height);
                }

                return false;
            }

            if (gdiOk && !_gdiOnlyFirstRefreshLogged)
            {
                _gdiOnlyFirstRefreshLogged = true;
                _logger.LogInformation(
                    "GDI BitBlt refresh ok (gdi-only) size={Width}x{Height}.",
                    bounds.Width,
                    bounds.Height);
            }

            return EmitCachedDesktop(desktopUpdated: true);
        }

        Resource? frameResource = null;
        OutputDuplicateFrameInformation frameInfo;
        var result = duplication.TryAcquireNextFrame(
            AcquireTimeoutMs,
            out frameInfo,
            out frameResource);
        if (result == ResultCode.WaitTimeout)
        {
            frameResource?.Dispose();
            // In GDI fallback DXGI may never signal changes, so the screen is polled on timeouts
            // at the frame rate.
            if (_gdiFallback
                && DateTimeOffset.UtcNow - _lastEmittedUtc >= MinFrameInterval
                && TryRefreshDesktopFromGdi(bounds))
            {
                _pendingDesktopEmit = false;
                return EmitCachedDesktop(desktopUpdated: true);
            }

            // This flushes a desktop update that was throttled earlier, so the final state of a
            // desktop that has gone quiet still reaches the consumer.
            if (_pendingDesktopEmit
                && _cachedDesktopBgra != null
                && DateTimeOffset.UtcNow - _lastEmittedUtc >= MinFrameInterval)
            {
                _pendingDesktopEmit = false;
                return EmitCachedDesktop(desktopUpdated: true);
            }

            return false;
        }

        if (result == ResultCode.AccessLost || result == ResultCode.AccessDenied)
        {
            frameResource?.Dispose();
            throw new SharpDX.SharpDXException(result);
        }

        if (result.Failure)
        {
            frameResource?.Dispose();
            throw new SharpDX.SharpDXException(result);
        }

        try
        {
            var acquired = Interlocked.Increment(ref _acquiredFrames);
            if (acquired == 1 || acquired % 60 == 0)
            {
                _logger.LogInformation("DXGI frames acquired={Count}.", acquired);
            }

            // A zero LastMouseUpdateTime means the position fields are stale, so the last known
            // pointer state is kept.
            var hasPointerUpdate = frameInfo.LastMouseUpdateTime != 0;
            if (hasPointerUpdate)
            {
                _pointerVisible = frameInfo.PointerPosition.Visible;
                _pointerX = frameInfo.PointerPosition.Position.X;
                _pointerY = frameInfo.PointerPosition.Position.Y;
            }

            if (frameInfo.PointerShapeBufferSize > 0)
                TryRefreshPointerShape(duplication, frameInfo.PointerShapeBufferSize);

            var hasDesktopUpdate = frameInfo.AccumulatedFrames > 0 && frameResource != null;
            // Frames carrying only pointer movement are emitted only when a cached desktop exists
            // to redraw the pointer over.
            if (!DxgiCursorOverlay.ShouldEmitFrame(
                    frameInfo.AccumulatedFrames,
                    _cachedDesktopBgra != null,
                    hasPointerUpdate))
                return false;

            if (_gdiFallback)
            {
                if (!TryRefreshDesktopFromGdi(bounds) && _cachedDesktopBgra == null)
                    return false;
            }
            else if (hasDesktopUpdate)
            {
                byte[] bgra;
                int w, h;
                using (var tex = frameResource.QueryInterface<Texture2D>())
                    bgra = CopyTextureToBgra(device, context, tex, ref _staging, out w, out h);

                if (w < 2 || h < 2)
                    return false;

                // A black DXGI frame alone does not trigger fallback. GDI must also succeed and
                // return non-black content at the same size, so a desktop that is really dark
                // stays on DXGI.
                if (BgraFrameAnalysis.IsNearlyBlack(bgra, w, h)
                    && GdiScreenCapture.TryCapture(bounds.Left, bounds.Top, w, h, out var gdiBgra, true)
                    && !BgraFrameAnalysis.IsNearlyBlack(gdiBgra, w, h))
                {
                    // This switch is sticky until CleanupUnlocked. Later frames come from BitBlt,
                    // and the pointer is no longer blitted.
                    _gdiFallback = true;
                    _logger.LogWarning(
                        "DXGI returned a black desktop while GDI sees content (RDP / Enhanced Session); switching capture to GDI BitBlt for {Width}x{Height}.",
                        w,
                        h);
                    bgra = gdiBgra;
                }

                CacheDesktop(bgra, w, h);
                if (_cachedDesktopBgra == null)
                    return false;
            }
            else if (_cachedDesktopBgra == null)
            {
                return false;
            }

            // When an update arrives inside the frame interval it is not dropped. It is marked
            // pending and flushed on a later acquire timeout once the interval has passed.
            if (DateTimeOffset.UtcNow - _lastEmittedUtc < MinFrameInterval)
            {
                if (hasDesktopUpdate || _gdiFallback)
                    _pendingDesktopEmit = true;
                return false;
            }

            _pendingDesktopEmit = false;
            return EmitCachedDesktop(hasDesktopUpdate || _gdiFallback);
        }
        finally
        {
            frameResource?.Dispose();
            try
            {
                // Every successful acquire must be matched by ReleaseFrame, even on early returns,
                // or the next TryAcquireNextFrame cannot proceed. Access-lost from release is
                // rethrown so the loop recreates duplication; other release errors are only
                // logged.
                duplication.ReleaseFrame();
            }
            catch (SharpDX.SharpDXException releaseEx) when (IsAccessLost(releaseEx))
            {
                throw;
            }
            catch (Exception releaseEx)
            {
                _logger.LogDebug(releaseEx, "DXGI ReleaseFrame threw.");
            }
        }
    }

    /// <summary>
    /// Refresh the GDI BitBlt cache when a timed emit wants a coherent frame.
    /// </summary>
    private bool TryRefreshDesktopFromGdi(LabMonitorBounds bounds)
    {
        if (!GdiScreenCapture.TryCapture(
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                out var gdiBgra,
                true))
            return false;

        CacheDesktop(gdiBgra, bounds.Width, bounds.Height);
        return _cachedDesktopBgra != null;
    }

    /// <summary>
    /// Store a freshly captured native desktop frame and soft-scale it into the emit cache.
    /// </summary>
    private void CacheDesktop(byte[] bgra, int width, int height)
    {
        _nativeW = width;
        _nativeH = height;
        _nativeDesktopBgra = bgra;
        SoftScale(ref bgra, ref width, ref height);
        // When scaling produces a frame smaller than 2x2, the previous emit cache is kept, though
        // the native frame is still updated.
        if (width < 2 || height < 2)
            return;
        _cachedDesktopBgra = bgra;
        _cachedW = width;
        _cachedH = height;
        _appliedQualityGeneration = CaptureSoftScale.QualityGeneration;
        CaptureSoftScale.PublishLastEmittedFrameSize(width, height);
    }

    /// <summary>
    /// Re-soft-scale the last native desktop frame when the quality generation changes — even if no new frame is pending,
    /// so a quiet desktop still updates encoder dimensions. Never re-captures.
    /// </summary>
    private void TryRescaleCachedDesktopForQualityChange()
    {
        var gen = CaptureSoftScale.QualityGeneration;
        if (gen == _appliedQualityGeneration)
            return;
        _appliedQualityGeneration = gen;
        // Resetting the last emit time lets the rescaled frame go out at once instead of waiting
        // for the throttle interval.
        _lastEmittedUtc = DateTimeOffset.MinValue;

        if (_nativeDesktopBgra == null || _nativeW < 2 || _nativeH < 2)
        {
            _cachedDesktopBgra = null;
            _cachedW = 0;
            _cachedH = 0;
            return;
        }

        // The native buffer is cloned because SoftScale may replace or modify the array it is
        // given. The native copy must stay intact for later quality changes.
        var native = (byte[])_nativeDesktopBgra.Clone();
        int w = _nativeW, h = _nativeH;
        SoftScale(ref native, ref w, ref h);
        if (w < 2 || h < 2)
        {
            _cachedDesktopBgra = null;
            _cachedW = 0;
            _cachedH = 0;
            return;
        }

        _cachedDesktopBgra = native;
        _cachedW = w;
        _cachedH = h;
        CaptureSoftScale.PublishLastEmittedFrameSize(w, h);
    }

    /// <summary>
    /// Emit the cached desktop bitmap, optionally overlaying the current hardware cursor.
    /// </summary>
    private bool EmitCachedDesktop(bool desktopUpdated)
    {
        if (_cachedDesktopBgra == null)
            return false;

        var width = _cachedW;
        var height = _cachedH;

        // Cursor-free tap: publish a copy of the desktop without the pointer blit, so consumers can
        // composite their own cursor. Skipped when degraded to GDI fallback.
        if (desktopUpdated
            && !_gdiFallback
            && _nativeW >= 2
            && _nativeH >= 2)
        {
            try
            {
                // Each consumer gets its own copy, so it cannot see later pointer blits or cache
                // replacement.
                var cleanSnapshot = (byte[])_cachedDesktopBgra.Clone();
                CursorFreeDesktopArrived?.Invoke(
                    new LabRawVideoFrame(
                        cleanSnapshot,
                        width,
                        height,
                        (uint)MinFrameInterval.TotalMilliseconds),
                    _nativeW,
                    _nativeH);
            }
            catch
            {
                // Tap must never break the primary video pump.
            }
        }

        // The pointer is drawn on a clone so the cache stays pointer-free for later pointer-only
        // re-emits.
        var snapshot = (byte[])_cachedDesktopBgra.Clone();
        if (!_gdiFallback)
            TryBlitPointer(snapshot, width, height);

        _lastEmittedUtc = DateTimeOffset.UtcNow;
        CaptureSoftScale.PublishLastEmittedFrameSize(width, height);
        var emitted = Interlocked.Increment(ref _emittedFrames);
        if (!desktopUpdated)
            Interlocked.Increment(ref _pointerOnlyEmits);
        if (emitted == 1 || emitted % 60 == 0)
        {
            _logger.LogInformation(
                "DXGI frames emitted={Count} pointerOnly={PointerOnly} source={Source} size={Width}x{Height} cursorShape={ShapeW}x{ShapeH}.",
                emitted,
                Interlocked.Read(in _pointerOnlyEmits),
                _gdiFallback ? "gdi" : "dxgi",
                width,
                height,
                _pointerShape.Width,
                DxgiCursorOverlay.EffectiveShapeHeight(_pointerShape.Type, _pointerShape.Height));
        }

        FrameArrived?.Invoke(
            new LabRawVideoFrame(
                snapshot,
                width,
                height,
                (uint)MinFrameInterval.TotalMilliseconds));
        return true;
    }

    private void TryRefreshPointerShape(OutputDuplication duplication, int bufferSize)
    {
        try
        {
            // Shape buffers are capped at 1 MiB (0x100000 bytes). Sizes outside 1..1 MiB are
            // refused before allocating.
            if (bufferSize <= 0 || bufferSize > 0x100000)
            {
                _logger.LogWarning(
                    "DXGI pointer shape buffer size rejected ({Size}); continuing without cursor update.",
                    bufferSize);
                return;
            }

            var buffer = new byte[bufferSize];
            // The buffer is pinned because its address is passed to native code, and the GC must
            // not move it during the call.
            var bufferPin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                duplication.GetFramePointerShape(
                    bufferSize,
                    bufferPin.AddrOfPinnedObject(),
                    out var required,
                    out var shapeInfo);
                if (required > bufferSize)
                {
                    _logger.LogWarning(
                        "DXGI pointer shape required={Required} > provided={Provided}; continuing without cursor.",
                        required,
                        bufferSize);
                    return;
                }

                _pointerShape = new CachedPointerShape(
                    shapeInfo.Type,
                    shapeInfo.Width,
                    shapeInfo.Height,
                    shapeInfo.Pitch,
                    shapeInfo.HotSpot.X,
                    shapeInfo.HotSpot.Y,
                    buffer);
                _logger.LogInformation(
                    "DXGI pointer shape updated type={Type} size={Width}x{Height} pitch={Pitch} bytes={Bytes}.",
                    shapeInfo.Type,
                    shapeInfo.Width,
                    shapeInfo.Height,
                    shapeInfo.Pitch,
                    bufferSize);
                _pointerShapeWarned = false;
            }
            finally
            {
                bufferPin.Free();
            }
        }
        catch (Exception ex)
        {
            if (!_pointerShapeWarned)
            {
                _logger.LogWarning(ex, "DXGI GetFramePointerShape failed; continuing without cursor.");
                _pointerShapeWarned = true;
            }

            _pointerShape = new CachedPointerShape(0, 0, 0, 0, 0, 0, Array.Empty<byte>());
        }
    }

    private void TryBlitPointer(byte[] bgra, int width, int height)
    {
        if (_pointerShape.IsEmpty || _nativeW < 1 || _nativeH < 1)
            return;
        try
        {
            DxgiCursorOverlay.Blit(
                bgra, width, height,
                _nativeW, _nativeH,
                _pointerX, _pointerY,
                _pointerVisible,
                _pointerShape);
        }
        catch (Exception ex)
        {
            if (!_pointerShapeWarned)
            {
                _logger.LogWarning(ex, "DXGI cursor blit failed; continuing without cursor.");
                _pointerShapeWarned = true;
            }
        }
    }

    private void CreateDeviceAndDuplicationUnlocked()
    {
        // Existing objects are released first, so repeated creation does not leak device or
        // duplication handles.
        DisposeDuplicationUnlocked();
        DisposeDeviceUnlocked();
        RefreshMonitorCatalogUnlocked();
        if (!LabMonitorCatalog.IsValidIndex(_selectedIndex, _monitors.Length))
            throw new InvalidOperationException(
                $"DXGI monitor index {_selectedIndex} unavailable (count={_monitors.Length}); fail-closed.");

        if (_dxgiCatalogEmpty)
        {
            PublishGeometryUnlocked();
            var fallback = _monitors[_selectedIndex];
            _logger.LogWarning(
                "DXGI outputs unavailable; starting GDI BitBlt capture index={Index} size={Width}x{Height}.",
                _selectedIndex,
                fallback.Width,
                fallback.Height);
            return;
        }

        var selected = _monitors[_selectedIndex];
        using var factory = new Factory1();
        Adapter1? openAdapter = null;
        Output? openOutput = null;
        try
        {
            (openAdapter, openOutput) = _outputs.OpenOutput(factory, selected);
            _d3dDevice = new Device(openAdapter, DeviceCreationFlags.BgraSupport);
            _d3dContext = _d3dDevice.ImmediateContext;
            using var output1 = openOutput.QueryInterface<Output1>();
            _duplication = output1.DuplicateOutput(_d3dDevice);
            PublishGeometryUnlocked();
        }
        finally
        {
            openOutput?.Dispose();
            openAdapter?.Dispose();
        }
    }

    private void RecreateDuplicationUnlocked()
    {
        _recreatePending = false;
        DisposeDuplicationUnlocked();
        ClearFrameCacheUnlocked();
        RefreshMonitorCatalogUnlocked();
        if (!LabMonitorCatalog.IsValidIndex(_selectedIndex, _monitors.Length))
            throw new InvalidOperationException(
                $"DXGI monitor index {_selectedIndex} unavailable after refresh (count={_monitors.Length}).");

        if (_dxgiCatalogEmpty)
        {
            DisposeDeviceUnlocked();
            PublishGeometryUnlocked();
            return;
        }

        var selected = _monitors[_selectedIndex];
        // A missing device, as after leaving gdi-only mode, needs full device creation rather than
        // reusing it.
        if (_d3dDevice == null)
        {
            CreateDeviceAndDuplicationUnlocked();
            return;
        }

        using var factory = new Factory1();
        Adapter1? openAdapter = null;
        Output? openOutput = null;
        try
        {
            (openAdapter, openOutput) = _outputs.OpenOutput(factory, selected);
            using var output1 = openOutput.QueryInterface<Output1>();
            _duplication = output1.DuplicateOutput(_d3dDevice);
            PublishGeometryUnlocked();
        }
        catch
        {
            CreateDeviceAndDuplicationUnlocked();
        }
        finally
        {
            openOutput?.Dispose();
            openAdapter?.Dispose();
        }
    }

    private void RefreshMonitorCatalogUnlocked()
    {
        using var factory = new Factory1();
        var catalog = _outputs.EnumerateAttached(factory);
        // At most four monitors are offered to clients, in the order SelectOrdered defines.
        _monitors = LabMonitorCatalog.SelectOrdered(catalog, maxCount: LabMonitorCatalog.MaxMonitors).ToArray();
        if (_monitors.Length == 0)
        {
            if (!GdiScreenCapture.TryGetPrimaryDesktopRect(out var left, out var top, out var width, out var height))
                throw new InvalidOperationException(
                    "No attached DXGI outputs available for Desktop Duplication, and GDI primary bounds unavailable.");
            _monitors = LabMonitorCatalog.SelectOrdered(
                new[] { new LabMonitorBounds(0, left, top, width, height, IsPrimary: true) },
                maxCount: LabMonitorCatalog.MaxMonitors).ToArray();
            // With no DXGI outputs, a single primary-monitor entry is synthesized from GDI bounds,
            // and capture runs on BitBlt only.
            _dxgiCatalogEmpty = true;
            _gdiFallback = true;
            _logger.LogWarning(
                "DXGI EnumOutputs empty; using GDI primary catalog {Width}x{Height} at ({Left},{Top}).",
                width,
                height,
                left,
                top);
        }
        else
        {
            // This flag is reset but _gdiFallback is not, so a catalog that recovers stays on GDI
            // until cleanup.
            _dxgiCatalogEmpty = false;
        }
    }

    private void PublishGeometryUnlocked()
    {
        if (_geometry == null || !LabMonitorCatalog.IsValidIndex(_selectedIndex, _monitors.Length))
            return;
        var bounds = _monitors[_selectedIndex];
        _geometry.SetBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    private void ClearFrameCacheUnlocked()
    {
        _cachedDesktopBgra = null;
        _cachedW = 0;
        _cachedH = 0;
        _nativeDesktopBgra = null;
        _nativeW = 0;
        _nativeH = 0;
        _appliedQualityGeneration = -1;
        _pendingDesktopEmit = false;
        _pointerShape = new CachedPointerShape(0, 0, 0, 0, 0, 0, Array.Empty<byte>());
        _pointerVisible = false;
        _staging?.Dispose();
        _staging = null;
    }

    private void CleanupUnlocked()
    {
        DisposeDuplicationUnlocked();
        DisposeDeviceUnlocked();
        ClearFrameCacheUnlocked();
        _monitors = Array.Empty<LabMonitorBounds>();
        _pointerShapeWarned = false;
        _gdiFallback = false;
        _dxgiCatalogEmpty = false;
        _gdiOnlyFirstRefreshLogged = false;
        _lastGdiOnlyFailLogUtc = DateTimeOffset.MinValue;
    }

    private void DisposeDuplicationUnlocked()
    {
        try { _duplication?.Dispose(); } catch { }
        _duplication = null;
    }

    private void DisposeDeviceUnlocked()
    {
        try { _staging?.Dispose(); } catch { }
        _staging = null;
        try { _d3dContext?.Dispose(); } catch { }
        _d3dContext = null;
        try { _d3dDevice?.Dispose(); } catch { }
        _d3dDevice = null;
    }

    private static bool IsAccessLost(SharpDX.SharpDXException ex) =>
        ex.ResultCode == ResultCode.AccessLost || ex.ResultCode == ResultCode.AccessDenied;

    private void RaiseDesktopCaptureAccessLost()
    {
        try
        {
            DesktopCaptureAccessLost?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DesktopCaptureAccessLost handler threw.");
        }
    }

    /// <summary>
    /// Copies a BGRA texture to CPU memory, reusing a staging texture when the size is unchanged.
    /// </summary>
    private static byte[] CopyTextureToBgra(
        Device device,
        DeviceContext context,
        Texture2D source,
        ref Texture2D? staging,
        out int width,
        out int height)
    {
        var desc = source.Description;
        width = desc.Width;
        height = desc.Height;

        // The staging texture is reused while the size matches and is recreated whenever the
        // source resolution changes.
        if (staging == null || staging.Description.Width != width || staging.Description.Height != height)
        {
            staging?.Dispose();
            staging = new Texture2D(device, new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None,
            });
        }

        context.CopyResource(staging, source);
        var box = context.MapSubresource(
            staging,
            0,
            MapMode.Read,
            SharpDX.Direct3D11.MapFlags.None);
        try
        {
            var stride = width * 4;
            var buffer = new byte[stride * height];
            // RowPitch can exceed width*4 because the GPU pads rows, so each row is copied
            // separately from its pitched offset into a tightly packed buffer. A 1366-wide frame
            // needs 5464 bytes per row, while the mapped pitch may be larger.
            var srcPitch = box.RowPitch;
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(box.DataPointer + y * srcPitch, buffer, y * stride, stride);
            }

            return buffer;
        }
        finally
        {
            context.UnmapSubresource(staging, 0);
        }
    }

    private static void SoftScale(ref byte[] bgra, ref int width, ref int height)
    {
        var (targetW, targetH) = CaptureSoftScale.ComputeFrameSize(width, height);
        // A target under 2 pixels in either direction reports 0x0, which callers treat as an
        // unusable frame.
        if (targetW < 2 || targetH < 2)
        {
            width = 0;
            height = 0;
            return;
        }

        BgraAreaScale.SoftScale(ref bgra, ref width, ref height, targetW, targetH);
    }
}
