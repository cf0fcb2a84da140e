/*
 * Keeps the latest frame's pixels and size with an epoch and a revision, and arms a snapshot once
 * the content has stayed identical for the quiescence period, 400 ms by default. The epoch rises
 * on a size change or BumpEpoch, and the revision rises on each pixel change within an epoch. The
 * controller calls ObserveFrame for each frame and TryTakeSnapshot when it returns true; ClearArm
 * lets the same content be armed again. All state sits behind one lock, so these calls may come
 * from different threads.
 */
namespace NorriNia.DesktopHost.Rgb;

/// <summary>
/// Host-side quiescence state machine for surface snapshot refinement.
/// </summary>
internal sealed class SurfaceStateTracker
{
    public static readonly TimeSpan DefaultQuiescence = TimeSpan.FromMilliseconds(400);

    private readonly object _gate = new();
    private readonly TimeSpan _quiescence;

    /// <summary>
    /// Starts at 1 and skips 0 on wrap, so 0 is never used as an epoch.
    /// </summary>
    private uint _epoch = 1;
    private uint _revision;
    /// <summary>
    /// Starts at construction time, so the first quiescence period is measured from then.
    /// </summary>
    private long _lastChangeTicks = Environment.TickCount64;

    private int _width;
    private int _height;
    private byte[]? _lastBgra;
    private bool _snapshotArmed;
    /// <summary>
    /// Snapshot ids start at 1 and skip 0 on wrap.
    /// </summary>
    private uint _nextSnapshotId = 1;

    public SurfaceStateTracker(TimeSpan? quiescence = null)
    {
        // A null, zero or negative period falls back to the default.
        _quiescence = quiescence is { } q && q > TimeSpan.Zero ? q : DefaultQuiescence;
    }

    public uint Epoch
    {
        get
        {
            lock (_gate)
            {
                return _epoch;
            }
        }
    }

    public uint Revision
    {
        get
        {
            lock (_gate)
            {
                return _revision;
            }
        }
    }

    public (int Width, int Height) Dimensions
    {
        get
        {
            lock (_gate)
            {
                return (_width, _height);
            }
        }
    }

    /// <summary>Bumps epoch so clients invalidate stale tiles, and resets the tracked surface.</summary>
    public uint BumpEpoch()
    {
        lock (_gate)
        {
            // On wrap uint.MaxValue + 1 becomes 0, which is then replaced by 1.
            _epoch++;
            if (_epoch == 0)
            {
                _epoch = 1;
            }
            _revision = 0;
            _lastBgra = null;
            // Because size resets to 0x0, the next ObserveFrame sees a size change and bumps the
            // epoch again: epoch 5 becomes 6 here, then 7 on the next frame, with contentChanged
            // true.
            _width = 0;
            _height = 0;
            _snapshotArmed = false;
            _lastChangeTicks = Environment.TickCount64;
            return _epoch;
        }
    }

    /// <summary>
    /// Observe cursor-free visible desktop frame; resets quiescence clock on BGRA change.
    /// Returns true once when a snapshot should be taken after the quiescence period.
    /// </summary>
    public bool ObserveFrame(ReadOnlySpan<byte> bgra, int width, int height, out bool contentChanged)
    {
        contentChanged = false;
        // Frames under 2 pixels in a dimension, or with too few bytes, are ignored without
        // touching state; bytes beyond width × height × 4 are ignored.
        if (width < 2 || height < 2)
        {
            return false;
        }

        var byteLen = checked(width * height * 4);
        if (bgra.Length < byteLen)
        {
            return false;
        }

        lock (_gate)
        {
            // A size change starts a new epoch with revision 0 and restarts the quiet period.
            if (width != _width || height != _height)
            {
                _epoch++;
                if (_epoch == 0)
                {
                    _epoch = 1;
                }
                _revision = 0;
                _width = width;
                _height = height;
                _lastBgra = bgra[..byteLen].ToArray();
                _lastChangeTicks = Environment.TickCount64;
                _snapshotArmed = false;
                contentChanged = true;
                return false;
            }

            // Any byte difference raises the revision and restarts the quiet period.
            if (_lastBgra is null || !bgra[..byteLen].SequenceEqual(_lastBgra))
            {
                _revision++;
                _lastBgra = bgra[..byteLen].ToArray();
                _lastChangeTicks = Environment.TickCount64;
                _snapshotArmed = false;
                contentChanged = true;
                return false;
            }

            // Once armed, identical frames return false, so true is returned only once per quiet
            // period.
            if (_snapshotArmed)
            {
                return false;
            }

            // With 400 ms quiescence and the last change at tick 10000, a frame at 10300 returns
            // false and one at 10400 arms the snapshot.
            if (Environment.TickCount64 - _lastChangeTicks < _quiescence.TotalMilliseconds)
            {
                return false;
            }

            _snapshotArmed = true;
            return true;
        }
    }

    public bool TryTakeSnapshot(out RgbSurfaceSnapshot snapshot)
    {
        lock (_gate)
        {
            snapshot = default;
            if (!_snapshotArmed || _lastBgra is null || _width < 2 || _height < 2)
            {
                return false;
            }

            // The id is taken before the wrap check, so an id of 0 is never handed out.
            var id = _nextSnapshotId++;
            if (_nextSnapshotId == 0)
            {
                _nextSnapshotId = 1;
            }

            // The pixels are cloned so later frames cannot change a snapshot already being
            // encoded.
            // The arm stays set, so identical frames do not arm another snapshot of the same
            // content; a change or ClearArm ends it.
            snapshot = new RgbSurfaceSnapshot(_epoch, _revision, id, _width, _height, (byte[])_lastBgra.Clone());
            return true;
        }
    }

    public void ClearArm()
    {
        lock (_gate)
        {
            _snapshotArmed = false;
        }
    }
}

/// <summary>
/// Immutable capture of one armed surface state; Bgra holds exactly width × height × 4 bytes,
/// cloned from the tracker.
/// </summary>
internal readonly struct RgbSurfaceSnapshot
{
    public RgbSurfaceSnapshot(uint epoch, uint revision, uint snapshotId, int width, int height, byte[] bgra)
    {
        Epoch = epoch;
        Revision = revision;
        SnapshotId = snapshotId;
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public uint Epoch { get; }
    public uint Revision { get; }
    public uint SnapshotId { get; }
    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }
}
