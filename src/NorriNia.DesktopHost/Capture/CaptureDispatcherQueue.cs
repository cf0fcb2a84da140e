/*
 * Start creates a background STA thread, builds a DispatcherQueueController for it through
 * CoreMessaging, and hands the queue back through a TaskCompletionSource. The thread then runs a
 * Win32 GetMessage loop. InvokeAsync runs actions on that thread: inline when already there,
 * otherwise enqueued behind a task that reports completion, failure or cancellation. Dispose
 * enqueues a quit message to end the first pump. The thread then starts the queue shutdown and
 * pumps again until the shutdown's completion posts a second quit, while Dispose waits up to 5 s
 * for the thread.
 */
using System.Runtime.InteropServices;
using Windows.System;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Dedicated STA thread that owns a WinRT <see cref="DispatcherQueue"/> and pumps
/// its messages for screen capture.
/// </summary>
internal sealed class CaptureDispatcherQueue : IDisposable
{
    private const int DQTYPE_THREAD_CURRENT = 2;
    private const int DQTAT_COM_STA = 0;

    private readonly Thread _thread;
    private readonly DispatcherQueue _queue;
    private DispatcherQueueController? _controller;
    /// <summary>
    /// Set to 1 once by Interlocked.Exchange; nonzero makes InvokeAsync throw.
    /// </summary>
    private int _disposed;

    private CaptureDispatcherQueue(Thread thread, DispatcherQueue queue, DispatcherQueueController controller)
    {
        _thread = thread;
        _queue = queue;
        _controller = controller;
    }

    public static CaptureDispatcherQueue Start()
    {
        // Continuations run asynchronously, so nothing attached to this task runs on the new
        // thread before it starts pumping.
        var ready = new TaskCompletionSource<(DispatcherQueue Queue, DispatcherQueueController Controller)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            DispatcherQueueController? controller = null;
            try
            {
                var hr = CreateDispatcherQueueController(
                    new DispatcherQueueOptions
                    {
                        dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                        threadType = DQTYPE_THREAD_CURRENT,
                        apartmentType = DQTAT_COM_STA,
                    },
                    out var controllerAbi);
                // A failed HRESULT or a null pointer is reported through the task, so Start
                // rethrows it.
                if (hr < 0 || controllerAbi == IntPtr.Zero)
                {
                    ready.TrySetException(new InvalidOperationException(
                        $"CreateDispatcherQueueController failed hr=0x{hr:X8}."));
                    return;
                }

                controller = DispatcherQueueController.FromAbi(controllerAbi);
                // FromAbi holds its own reference, so the one the factory returned is released.
                Marshal.Release(controllerAbi);
                var queue = controller.DispatcherQueue
                    ?? throw new InvalidOperationException("DispatcherQueueController.DispatcherQueue is null.");
                // If the result cannot be delivered, the controller is shut down and the thread
                // exits without pumping.
                if (!ready.TrySetResult((queue, controller)))
                {
                    controller.ShutdownQueueAsync().AsTask().GetAwaiter().GetResult();
                    return;
                }

                // Blocks until a quit message arrives, which Dispose enqueues.
                RunMessagePump();
                // A queue of this thread shuts down only while the thread pumps, so the pump runs
                // again until the shutdown completes and posts its own quit.
                var shutdown = controller.ShutdownQueueAsync();
                // Cleared so the finally block does not shut the queue down a second time.
                controller = null;
                shutdown.Completed = static (_, _) => PostQuitMessage(0);
                RunMessagePump();
            }
            catch (Exception ex)
            {
                // Once the result has been delivered, this does nothing, and the exception ends
                // the thread unobserved.
                ready.TrySetException(ex);
            }
            finally
            {
                try
                {
                    controller?.ShutdownQueueAsync().AsTask().GetAwaiter().GetResult();
                }
                catch
                {
                    // dispatcher may already be torn down
                }
            }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "OBVAZA.WgcCapture.Dispatcher",
        };
        // The apartment state must be set before Start to take effect.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        try
        {
            // The caller blocks until the thread reports either the queue or an exception.
            var (queue, controller) = ready.Task.GetAwaiter().GetResult();
            return new CaptureDispatcherQueue(thread, queue, controller);
        }
        catch
        {
            try
            {
                // The join is bounded, so a thread stuck in setup cannot hang the caller.
                thread.Join(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // ignore secondary join failures so the primary start exception surfaces
            }

            throw;
        }
    }

    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();

        // Running inline on the dispatcher thread keeps a call from inside a queued action from
        // waiting behind itself.
        if (ReferenceEquals(Thread.CurrentThread, _thread))
        {
            action();
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The registration is disposed once the task completes, so a cancel while the action
        // still waits on the dispatcher cancels the task and the action is skipped.
        var registration = cancellationToken.Register(static state =>
        {
            ((TaskCompletionSource)state!).TrySetCanceled();
        }, tcs);
        // The registration is released on every outcome: result, fault or cancellation.
        tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);

        var enqueued = _queue.TryEnqueue(() =>
        {
            if (tcs.Task.IsCompleted)
            {
                return;
            }

            try
            {
                action();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        // TryEnqueue returns false when the queue no longer accepts work.
        if (!enqueued)
        {
            registration.Dispose();
            return Task.FromException(new InvalidOperationException(
                "DispatcherQueue.TryEnqueue failed; capture dispatcher is not pumping."));
        }

        return tcs.Task;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // This ends only the first pump. The queue shutdown and the second pump happen on the
            // thread itself.
            _queue.TryEnqueue(static () => PostQuitMessage(0));
        }
        catch
        {
            // STA thread may already be exiting
        }

        // Disposing from the dispatcher thread skips the join, which could never finish there.
        // Otherwise Dispose waits at most 5 s and returns either way.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join(TimeSpan.FromSeconds(5));
        }

        _controller = null;
    }

    private static void RunMessagePump()
    {
        // GetMessage returns 0 for a quit message and -1 on error, and both end the loop.
        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
    }

    /// <summary>
    /// Sequential layout matches the native structures passed to CoreMessaging and user32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        public int dwSize;
        public int threadType;
        public int apartmentType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        DispatcherQueueOptions options,
        out IntPtr dispatcherQueueController);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int nExitCode);
}
