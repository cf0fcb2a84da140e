namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Tracks outstanding <c>BeginGetEvent</c> arms vs their <c>IMFAsyncCallback.Invoke</c> completions.
/// After shutdown, callbacks must drain without re-arming; <see cref="WaitBalanced"/> waits until balanced
/// (<see cref="CanReleaseResources"/>) or the timeout elapses.
/// </summary>
internal sealed class MfHwAsyncEventLifetime : IDisposable
{
    private readonly ManualResetEventSlim _balanced = new(initialState: true);
    private int _outstanding;
    private volatile bool _shutdown;
    private volatile bool _disposed;

    public int OutstandingBegins => Volatile.Read(ref _outstanding);
    public bool IsShutdown => _shutdown;
    public bool CanReleaseResources => Volatile.Read(ref _outstanding) == 0;
    /// <summary>False once shutdown or dispose — callers must not <c>BeginGetEvent</c>.</summary>
    public bool CanArm => !_shutdown && !_disposed;

    /// <summary>Caller must <see cref="MarkEnd"/> if this returns true.</summary>
    public bool TryMarkBegin()
    {
        if (_shutdown || _disposed)
            return false;
        // The first outstanding arm clears the balanced signal; the last MarkEnd sets it again.
        if (Interlocked.Increment(ref _outstanding) == 1)
            _balanced.Reset();
        return true;
    }

    public void MarkEnd()
    {
        var n = Interlocked.Decrement(ref _outstanding);
        // An extra MarkEnd is clamped back to zero so the count never goes negative.
        if (n < 0)
        {
            Interlocked.Exchange(ref _outstanding, 0);
            n = 0;
        }

        if (n == 0)
            _balanced.Set();
    }

    public void BeginShutdown()
    {
        _shutdown = true;
    }

    /// <summary>Prepare a new encoder session after shutdown (same owner instance).</summary>
    public void ResetForReuse()
    {
        // Reuse is refused while any BeginGetEvent is still outstanding.
        if (Volatile.Read(ref _outstanding) != 0)
            throw new InvalidOperationException("MfHw async event lifetime reuse with outstanding BeginGetEvent.");

        _shutdown = false;
        _balanced.Set();
    }

    public bool WaitBalanced(TimeSpan timeout)
        => _balanced.Wait(timeout);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _shutdown = true;
        // After Dispose, WaitBalanced throws ObjectDisposedException.
        _balanced.Dispose();
    }
}
