using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SharpDX.Direct3D11;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Device = SharpDX.Direct3D11.Device;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Primary-monitor capture via Windows.Graphics.Capture + SharpDX D3D11.
///
/// Thread-safety contract:
/// - <see cref="StartAsync"/> / <see cref="StopAsync"/> always route through a
///   dedicated STA <see cref="CaptureDispatcherQueue"/> because several SharpDX/WinRT capture
///   objects perform synchronous COM/native cleanup work on their originating thread.
/// - The thread pool callback only snapshots/copies on the GPU device and queues the BGRA
///   payload. A dedicated worker thread owns CPU scaling/copy emission, so a slow encoder
///   cannot head-block WGC callback threads.
/// - <see cref="DisposeAsync"/> stops capture and disposes the dispatcher.
///
/// Frame pipeline:
///   arrive → GPU copy to BGRA → worker (throttle + soft scale) → FrameArrived(BGRA,W,H)
///
/// Diagnostics: low-rate Info logs for arrived/emitted/recreates.
/// </summary>
internal sealed class WgcPrimaryMonitorCapture : ILabRawVideoPump, IAsyncDisposable, ICursorFreeDesktopTap {
    private const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>WGC long edge cap.</summary>
    public const int MaxWidth = CaptureSoftScale.AbsoluteMaxWidth;

    /// <summary>Informational / diagnostics cadence.</summary>
    public const int TargetFps = 12;

    /// <summary>
    /// Both the throttle and the emitted frame duration take this value from CaptureSoftScale.
    /// </summary>
    private static TimeSpan MinFrameInterval => CaptureSoftScale.MinFrameInterval;

    private readonly ILogger _logger;
    private readonly object _lifecycleGate = new();
    private readonly object _d3dGate = new();
    private readonly ConcurrentQueue<PendingBgra> _pending = new();
    private readonly AutoResetEvent _workSignal = new(false);

    private CaptureDispatcherQueue? _dispatcher;
    private Device? _d3dDevice;
    private DeviceContext? _d3dContext;
    private Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _winRtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private Texture2D? _staging;
    private SizeInt32 _lastSize;
    private DateTimeOffset _lastEmittedUtc = DateTimeOffset.MinValue;
    private long _arrivedFrames;
    private long _emittedFrames;
    private long _recreateCount;
    private long _skippedThrottle;
    private long _skippedInvalidSize;
    private Thread? _worker;
    private volatile bool _workerRunning;
    private bool _started;
    private bool _disposed;
    // The first arrived frame always recreates the frame pool at the reported content size,
    // so the pool matches what the session actually delivers.
    private bool _firstFrameRebound;

    // Win32 P/Invoke is confined to this capture implementation.
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    public WgcPrimaryMonitorCapture(ILogger logger) {
        _logger = logger;
    }

    public event Action<LabRawVideoFrame>? FrameArrived;

    /// <summary>Emitted frame together with its pre-scale native width and height. Raised on the worker thread before FrameArrived.</summary>
    public event Action<LabRawVideoFrame, int, int>? CursorFreeDesktopArrived;

    /// <summary>
    /// The gate keeps pool width and height consistent with each other, because Recreate updates
    /// _lastSize under it.
    /// </summary>
    internal (long Arrived, long Emitted, long Recreates, int PoolW, int PoolH) GetDiagnostics() {
        lock (_lifecycleGate) {
            return (Interlocked.Read(ref _arrivedFrames),
                Interlocked.Read(ref _emittedFrames),
                Interlocked.Read(ref _recreateCount),
                _lastSize.Width,
                _lastSize.Height);
        }
    }

    /// <summary>Starts capture on a dedicated STA dispatcher thread (required for D3D11/WinRT interop COM objects).</summary>
    public async Task StartAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        CaptureDispatcherQueue dispatcher;
        lock (_lifecycleGate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started) {
                return;
            }

            // One dispatcher is kept and reused across stop and start cycles. Only DisposeAsync
            // releases it.
            _dispatcher ??= CaptureDispatcherQueue.Start();
            dispatcher = _dispatcher;
        }

        await dispatcher.InvokeAsync(StartCaptureOnDispatcherThread, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stops capture on the dispatcher thread, falling back to local cleanup if that fails.</summary>
    public async Task StopAsync() {
        CaptureDispatcherQueue? dispatcher;
        lock (_lifecycleGate) {
            // If the object was never started and never had a dispatcher, there is nothing to tear
            // down.
            if (!_started && _dispatcher is null) {
                return;
            }

            dispatcher = _dispatcher;
        }

        // With no dispatcher, cleanup runs on the calling thread.
        if (dispatcher is null) {
            lock (_lifecycleGate) {
                CleanupUnlocked();
                _started = false;
            }

            return;
        }

        try {
            // Do not pass cancellation: capture must tear down COM objects fully or skip cleanup.
            await dispatcher.InvokeAsync(StopCaptureOnDispatcherThread, default).ConfigureAwait(false);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "WGC stop on dispatcher failed; cleaning up locally.");
            lock (_lifecycleGate) {
                CleanupUnlocked();
                _started = false;
            }
        }
    }

    /// <summary>Stops capture and disposes the dedicated STA dispatcher thread.</summary>
    public async ValueTask DisposeAsync() {
        // Stop must finish before the dispatcher is disposed, because stop runs on it. The signal
        // is disposed last, after the worker is gone.
        await StopAsync().ConfigureAwait(false);
        CaptureDispatcherQueue? dispatcher;
        lock (_lifecycleGate) {
            _disposed = true;
            dispatcher = _dispatcher;
            _dispatcher = null;
        }

        dispatcher?.Dispose();
        _workSignal.Dispose();
        GC.SuppressFinalize(this);
    }

    private void StartCaptureOnDispatcherThread() {
        lock (_lifecycleGate) {
            // Two StartAsync calls can both pass the check in StartAsync before either one runs
            // here. Checking again under the gate keeps start from running twice.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started) {
                return;
            }

            try {
                var (device, winRt) = Direct3D11CaptureHelpers.CreateDevices();
                _d3dDevice = device;
                _d3dContext = device.ImmediateContext;
                _winRtDevice = winRt;

                // The origin point with MONITOR_DEFAULTTOPRIMARY resolves to the primary monitor.
                var hmon = MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
                if (hmon == IntPtr.Zero) {
                    CleanupUnlocked();
                    throw new InvalidOperationException("Primary HMONITOR unavailable for WGC.");
                }

                _item = CreateItemForMonitor(hmon);
                _lastSize = _item.Size;
                // A pool cannot be created with a zero size. Cleanup runs before the throw so the
                // devices created above are released.
                if (_lastSize.Width <= 0 || _lastSize.Height <= 0) {
                    CleanupUnlocked();
                    throw new InvalidOperationException("WGC primary monitor reported empty size.");
                }

                // The worker starts before the pool exists, so it is already waiting when the
                // first frame is queued.
                StartWorkerUnlocked();
                _framePool = Direct3D11CaptureFramePool.Create(
                    _winRtDevice,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    numberOfBuffers: 2,
                    _lastSize);
                _framePool.FrameArrived += OnFrameArrived;
                _session = _framePool.CreateCaptureSession(_item);
                _session.StartCapture();
                _started = true;
                _firstFrameRebound = false;

                _logger.LogInformation(
                    "WGC primary-monitor capture started (soft max width={MaxWidth}, target fps≈{Fps}, dispatcher=STA, pool={Width}x{Height}).",
                    CaptureSoftScale.EffectiveMaxWidth, CaptureSoftScale.TargetFps, _lastSize.Width, _lastSize.Height);
            } catch {
                CleanupUnlocked();
                throw;
            }
        }
    }

    private void StopCaptureOnDispatcherThread() {
        lock (_lifecycleGate) {
            if (!_started) {
                return;
            }

            CleanupUnlocked();
            _started = false;
            _logger.LogInformation(
                "WGC primary-monitor capture stopped (arrived={Arrived} emitted={Emitted} recreates={Recreates}).",
                Interlocked.Read(ref _arrivedFrames),
                Interlocked.Read(ref _emittedFrames),
                Interlocked.Read(ref _recreateCount));
        }
    }

    /// <summary>
    /// Minimal ThreadPool callback: count, snapshot texture into owned BGRA, exit.
    /// Emit/scale runs on a separate worker thread.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args) {
        Direct3D11CaptureFrame? frame = null;
        try {
            frame = sender.TryGetNextFrame();
            if (frame is null) {
                return; // intentional idle — no frame, no log
            }

            var arrived = Interlocked.Increment(ref _arrivedFrames);
            var contentSize = frame.ContentSize;
            var sizeChanged = contentSize.Width != _lastSize.Width || contentSize.Height != _lastSize.Height;
            var needsFirstFrameRebind = !_firstFrameRebound;

            // On the first frame, or when the content size changes, the frame itself is discarded.
            // The pool is recreated at the content size, and capture resumes with the next frame.
            // So the first frame after start or a resize is never emitted.
            if (needsFirstFrameRebind || sizeChanged) {
                // A zero or negative size cannot be used for Recreate. The frame is counted as
                // invalid and skipped. The pool keeps its old size, and a later valid frame
                // retries the rebind.
                if (contentSize.Width <= 0 || contentSize.Height <= 0) {
                    Interlocked.Increment(ref _skippedInvalidSize);
                    LogDiagnostics("invalid-content-size", arrived, contentSize);
                    return;
                }

                // The frame is disposed before Recreate so it no longer holds a pool buffer while
                // the pool is rebuilt.
                frame.Dispose();
                frame = null;
                lock (_lifecycleGate) {
                    // Checked again under the gate because a stop may have run cleanup after the
                    // size test above. Recreating a disposed or null pool would throw.
                    if (!_started || _framePool is null || _winRtDevice is null) {
                        return;
                    }

                    _lastSize = contentSize;
                    // Feed the session native resolution immediately; soft scale happens post-copy.
                    _framePool.Recreate(_winRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _lastSize);
                    _firstFrameRebound = true;
                    Interlocked.Increment(ref _recreateCount);
                }

                LogDiagnostics(needsFirstFrameRebind ? "first-frame-recreate" : "content-size-recreate",
                    arrived,
                    contentSize);
                return;
            }

            // Logs the first arrival and then every 60th, to keep Info output low-rate.
            if (arrived == 1 || arrived % 60 == 0) {
                LogDiagnostics("arrived", arrived, contentSize);
            }

            // Snapshot device/context under the lifecycle gate; cleanup may dispose them.
            Device? device;
            DeviceContext? context;
            lock (_lifecycleGate) {
                if (!_started || _disposed) {
                    return;
                }

                device = _d3dDevice;
                context = _d3dContext;
            }

            if (device is null || context is null) {
                return;
            }

            byte[] bgra;
            int width;
            int height;
            // _d3dGate serializes use of the immediate context and the shared _staging texture
            // with cleanup, which disposes both under the same gate.
            lock (_d3dGate) {
                using var tex = Direct3D11CaptureHelpers.CreateTexture2D(frame.Surface);
                bgra = Direct3D11CaptureHelpers.CopyTextureToBgra(device, context, tex, ref _staging, out width, out height);
            }

            frame.Dispose();
            frame = null;

            // Frames under 2 pixels on either side are dropped here and never reach the worker.
            if (width < 2 || height < 2) {
                Interlocked.Increment(ref _skippedInvalidSize);
                return;
            }

            // Only the newest BGRA frame is kept. Older pending frames are dropped before
            // enqueueing, so the queue holds at most about one item and memory stays bounded
            // however slowly the worker emits.
            while (_pending.TryDequeue(out _)) {
                // Capture is a high-rate producer; retain only the newest BGRA frame for the
                // medium-rate worker thread instead of growing an unbounded queue.
            }

            _pending.Enqueue(new PendingBgra(bgra, width, height));
            _workSignal.Set();
        } catch (Exception ex) {
            _logger.LogWarning(ex, "WGC frame arrive handler error.");
        } finally {
            frame?.Dispose();
        }
    }

    private void LogDiagnostics(string reason, long arrived, SizeInt32 contentSize) {
        _logger.LogInformation(
            "WGC diag reason={Reason} arrived={Arrived} emitted={Emitted} recreates={Recreates} pool={PoolW}x{PoolH} content={ContentW}x{ContentH} throttleSkip={Throttle} invalidSkip={Invalid}.",
            reason,
            arrived,
            Interlocked.Read(ref _emittedFrames),
            Interlocked.Read(ref _recreateCount),
            _lastSize.Width,
            _lastSize.Height,
            contentSize.Width,
            contentSize.Height,
            Interlocked.Read(ref _skippedThrottle),
            Interlocked.Read(ref _skippedInvalidSize));
    }

    /// <summary>Lifecycle gate held. Dedicated thread so emission never stalls arrive/lifecycle.</summary>
    private void StartWorkerUnlocked() {
        if (_worker is not null) {
            return;
        }

        _workerRunning = true;
        _worker = new Thread(WorkerLoop) {
            IsBackground = true,
            Name = "OBVAZA.WgcCapture.Worker",
        };
        _worker.Start();
    }

    private void StopWorkerUnlocked() {
        _workerRunning = false;
        // DisposeAsync disposes _workSignal. A later cleanup call must not fail on the wake-up.
        try { _workSignal.Set(); } catch (ObjectDisposedException) { }
        var t = _worker;
        _worker = null;
        // The worker can reach cleanup through a listener. A thread cannot join itself, so in that
        // case the join is skipped and the loop exits on its own after _workerRunning is cleared.
        if (t is null || ReferenceEquals(t, Thread.CurrentThread)) {
            return;
        }

        // The join is bounded so a listener stuck in FrameArrived cannot hang stop forever. After
        // the timeout the thread is abandoned. It is a background thread and exits once its
        // callback returns.
        if (!t.Join(TimeSpan.FromSeconds(2))) {
            _logger.LogWarning("WGC capture worker did not stop within timeout.");
        }
    }

    private void WorkerLoop() {
        while (_workerRunning) {
            // The 250 ms timeout makes the loop recheck _workerRunning even when no signal
            // arrives.
            _workSignal.WaitOne(250);
            while (true) {
                if (!_pending.TryDequeue(out var pending)) {
                    break;
                }

                // Stop is checked after every dequeue, so a frame dequeued after shutdown began is
                // never emitted.
                if (!_workerRunning) {
                    return;
                }

                try {
                    var now = DateTimeOffset.UtcNow;
                    var elapsed = now - _lastEmittedUtc;
                    if (elapsed < MinFrameInterval) {
                        Interlocked.Increment(ref _skippedThrottle);
                        // Throttled frames are put back rather than dropped. Any newer queued
                        // frame replaces this one first so only the newest stays pending. The wait
                        // lasts for the rest of the interval, but a new arrival setting
                        // _workSignal ends it early, and the throttle check then runs again.
                        while (_pending.TryDequeue(out var newer)) { pending = newer; }
                        _pending.Enqueue(pending);
                        _workSignal.WaitOne(MinFrameInterval - elapsed);
                        continue;
                    }

                    _lastEmittedUtc = now;

                    var bgra = pending.Bgra;
                    var w = pending.Width;
                    var h = pending.Height;
                    // Listeners of CursorFreeDesktopArrived get the size as captured, before
                    // scaling. For example, a 3840x2160 capture scaled to 1920x1080 reports
                    // 3840x2160 here and 1920x1080 in the frame.
                    var cursorFreeW = w;
                    var cursorFreeH = h;
                    SoftScale(ref bgra, ref w, ref h);
                    if (w < 2 || h < 2) {
                        continue;
                    }

                    CaptureSoftScale.PublishLastEmittedFrameSize(w, h);

                    var emitted = Interlocked.Increment(ref _emittedFrames);
                    if (emitted == 1 || emitted % 60 == 0) {
                        _logger.LogInformation(
                            "WGC diag reason=emitted arrived={Arrived} emitted={Emitted} recreates={Recreates} size={Width}x{Height}.",
                            Interlocked.Read(ref _arrivedFrames),
                            emitted,
                            Interlocked.Read(ref _recreateCount),
                            w,
                            h);
                    }

                    // The frame duration is MinFrameInterval in whole milliseconds, with the
                    // fraction truncated by the cast.
                    var frame = new LabRawVideoFrame(bgra, w, h, (uint)MinFrameInterval.TotalMilliseconds);
                    try {
                        // A failing tap listener is ignored so FrameArrived still gets the same
                        // frame.
                        CursorFreeDesktopArrived?.Invoke(frame, cursorFreeW, cursorFreeH);
                    } catch { }
                    FrameArrived?.Invoke(frame);
                } catch (Exception ex) {
                    _logger.LogWarning(ex, "WGC capture worker SoftScale/emit error.");
                }
            }
        }
    }

    /// <summary>Called from capture dispatcher thread; callers may hold <see cref="_lifecycleGate"/>.</summary>
    private void CleanupUnlocked() {
        // Handler removal comes first so no new callback starts while the session and pool are
        // being disposed.
        try {
            if (_framePool is not null) {
                _framePool.FrameArrived -= OnFrameArrived;
            }
        } catch {
            // ignored
        }

        try {
            _session?.Dispose();
        } catch {
            // ignored
        }

        _session = null;

        try {
            _framePool?.Dispose();
        } catch {
            // ignored
        }

        _framePool = null;
        _item = null;
        _firstFrameRebound = false;
        // The worker is stopped before the queue is drained, so it cannot pick up a frame while
        // resources are released.
        StopWorkerUnlocked();
        while (_pending.TryDequeue(out _)) {
        }

        // Disposal order is staging texture, WinRT device, context, then device. Objects built on
        // the device are released before the device itself.
        lock (_d3dGate) {
            try {
                _staging?.Dispose();
            } catch {
                // ignored
            }

            _staging = null;
            try {
                _winRtDevice?.Dispose();
            } catch {
                // ignored
            }

            _winRtDevice = null;
            try {
                _d3dContext?.Dispose();
            } catch {
                // ignored
            }

            _d3dContext = null;
            try {
                _d3dDevice?.Dispose();
            } catch {
                // ignored
            }

            _d3dDevice = null;
        }
    }

    /// <summary>Soft scale BGRA long edge to <see cref="CaptureSoftScale.EffectiveMaxWidth"/>. Mutates <paramref name="bgra"/> and dims.</summary>
    private static void SoftScale(ref byte[] bgra, ref int width, ref int height) {
        var (nw, nh) = CaptureSoftScale.ComputeFrameSize(width, height);
        // Zero dimensions tell the caller to skip the frame. The worker checks for them after
        // SoftScale returns.
        if (nw < 2 || nh < 2) {
            width = 0;
            height = 0;
            return;
        }

        BgraAreaScale.SoftScale(ref bgra, ref width, ref height, nw, nh);
    }

    private static GraphicsCaptureItem CreateItemForMonitor(IntPtr hmon) {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        // Copied to a local because the interop call needs a writable ref and the field is
        // readonly.
        var iid = GraphicsCaptureItemIid;
        var abi = interop.CreateForMonitor(hmon, ref iid);
        if (abi == IntPtr.Zero) {
            throw new InvalidOperationException("IGraphicsCaptureItemInterop.CreateForMonitor returned null.");
        }

        try
        {
            return GraphicsCaptureItem.FromAbi(abi);
        }
        finally
        {
            // FromAbi holds its own reference, so the one the interop call returned is released.
            Marshal.Release(abi);
        }
    }

    private readonly struct PendingBgra {
        public PendingBgra(byte[] bgra, int width, int height) {
            Bgra = bgra;
            Width = width;
            Height = height;
        }

        public byte[] Bgra { get; }
        public int Width { get; }
        public int Height { get; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT {
        public int X;
        public int Y;
    }

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop {
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }
}
