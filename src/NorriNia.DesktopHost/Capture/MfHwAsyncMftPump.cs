/*
 * Tracks the hand-off of frames to an asynchronous transform using a bounded frame queue, input
 * credits earned from need-input signals, a phase gate and a generation number that makes older
 * frames stale. The caller queues frames with TryEnqueue. Each need-input signal for stream 0 adds
 * one credit. TryTakeForProcessInput spends one credit per frame it hands out, and
 * RestoreAfterNotAccepting puts a rejected frame back at the front and refunds its credit. Stop,
 * MarkFatal, BumpGeneration and TryMarkRecreateAttempt zero the credits and discard queued frames,
 * counting them as drops.
 */
using System;
using System.Collections.Generic;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Pure async MFT pump: single-owner queue + phase + credits.
/// </summary>
internal sealed class MfHwAsyncMftPump
{
    /// <summary>
    /// Upper bound for the queue size: the constructor rejects anything larger, so the queue holds
    /// at most two frames.
    /// </summary>
    public const int DefaultCapacity = 2;

    private readonly Queue<MfHwQueuedFrame> _queue;
    private readonly int _capacity;

    private int _inputCredits;
    private MfHwAsyncPumpPhase _phase;
    private bool _recreateAttempted;

    private long _needInput;
    private long _haveOutput;
    private long _droppedOldest;
    private long _drainComplete;
    private long _formatChange;
    private long _staleDropped;
    /// <summary>
    /// Starts at 1, so a default MfHwQueuedFrame (generation 0) is stale from the first call.
    /// </summary>
    private long _generation = 1;

    public MfHwAsyncMftPump(int capacity = DefaultCapacity)
    {
        if (capacity < 1 || capacity > DefaultCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity,
                "Input queue capacity must be 1 or 2.");
        }
        _capacity = capacity;
        _queue = new Queue<MfHwQueuedFrame>(capacity);
    }

    public int Capacity => _capacity;
    /// <summary>
    /// One credit more than there are queue slots, so capacity 2 allows 3 outstanding credits.
    /// Further need-input signals are counted but add no credit.
    /// </summary>
    public int MaxInputCredits => _capacity + 1;
    public int QueuedCount => _queue.Count;
    public int InputCredits => _inputCredits;
    public long Generation => _generation;
    public MfHwAsyncPumpPhase Phase => _phase;
    public bool RecreateAttempted => _recreateAttempted;

    /// <summary>
    /// Draining, Stopped and Fatal refuse new frames, new credits and takes.
    /// </summary>
    public bool IsAccepting =>
        _phase == MfHwAsyncPumpPhase.Idle || _phase == MfHwAsyncPumpPhase.Streaming;

    public long NeedInputCount => _needInput;
    public long HaveOutputCount => _haveOutput;
    public long DroppedOldestCount => _droppedOldest;
    public long DrainCompleteCount => _drainComplete;
    public long FormatChangeCount => _formatChange;
    public long StaleDroppedCount => _staleDropped;

    public void EnterStreaming()
    {
        // Neither this method nor BeginDrain can leave Fatal.
        if (_phase == MfHwAsyncPumpPhase.Fatal)
        {
            return;
        }
        _phase = MfHwAsyncPumpPhase.Streaming;
    }

    public void BeginDrain()
    {
        if (_phase == MfHwAsyncPumpPhase.Fatal)
        {
            return;
        }
        _phase = MfHwAsyncPumpPhase.Draining;
    }

    public void OnDrainComplete()
    {
        _drainComplete++;
        // A drain-complete signal outside Draining is only counted and leaves the phase unchanged.
        if (_phase == MfHwAsyncPumpPhase.Draining)
        {
            _phase = MfHwAsyncPumpPhase.Idle;
        }
    }

    public void OnFormatChange()
    {
        _formatChange++;
    }

    public void Stop()
    {
        if (_phase != MfHwAsyncPumpPhase.Fatal)
        {
            _phase = MfHwAsyncPumpPhase.Stopped;
        }
        _inputCredits = 0;
        ClearQueueAsDropped();
    }

    /// <summary>
    /// Allows a single recreate. The first call clears credits and queue, bumps the generation and
    /// returns to Idle, even from Fatal. Any later call sets Fatal and returns false.
    /// </summary>
    public bool TryMarkRecreateAttempt()
    {
        if (_recreateAttempted)
        {
            _phase = MfHwAsyncPumpPhase.Fatal;
            _inputCredits = 0;
            ClearQueueAsDropped();
            return false;
        }
        _recreateAttempted = true;
        _inputCredits = 0;
        ClearQueueAsDropped();
        _generation++;
        _phase = MfHwAsyncPumpPhase.Idle;
        return true;
    }

    public void MarkFatal()
    {
        _phase = MfHwAsyncPumpPhase.Fatal;
        _inputCredits = 0;
        ClearQueueAsDropped();
    }

    /// <summary>
    /// Frames tagged with the old generation are discarded here if queued, and counted as stale if
    /// the caller later enqueues or restores them. The phase is left as it is.
    /// </summary>
    public long BumpGeneration()
    {
        _generation++;
        _inputCredits = 0;
        ClearQueueAsDropped();
        return _generation;
    }

    public void OnNeedInput(int streamId)
    {
        // Only stream 0 earns credits.
        if (streamId != 0)
        {
            return;
        }
        if (!IsAccepting)
        {
            return;
        }
        _needInput++;
        if (_inputCredits < MaxInputCredits)
        {
            _inputCredits++;
        }
    }

    public void OnHaveOutputSignal()
    {
        _haveOutput++;
    }

    public bool TryEnqueue(MfHwQueuedFrame frame, out bool droppedOldest)
    {
        droppedOldest = false;
        if (!IsAccepting)
        {
            return false;
        }
        // A stale frame is counted and refused rather than queued.
        if (frame.Generation != _generation)
        {
            _staleDropped++;
            return false;
        }
        // When the queue is full the oldest frame is evicted so the newest frames win. With A and
        // B queued at capacity 2, enqueuing C leaves B and C.
        if (_queue.Count >= _capacity)
        {
            _queue.Dequeue();
            _droppedOldest++;
            droppedOldest = true;
        }
        _queue.Enqueue(frame);
        return true;
    }

    /// <summary>
    /// One ProcessInput attempt if credits and queue allow; caller must hold manager lock.
    /// </summary>
    public bool TryTakeForProcessInput(out MfHwQueuedFrame frame)
    {
        frame = default;
        // Stale frames are skipped without spending a credit. The method returns false with a
        // default frame when it is not accepting, has no credit or the queue is empty.
        while (IsAccepting && _inputCredits > 0 && _queue.Count > 0)
        {
            var candidate = _queue.Dequeue();
            if (candidate.Generation != _generation)
            {
                _staleDropped++;
                continue;
            }
            _inputCredits--;
            frame = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Restore front frame after ProcessInput rejected mid-flight (NOT_ACCEPTING / busy).
    /// </summary>
    public void RestoreAfterNotAccepting(MfHwQueuedFrame frame)
    {
        if (_phase == MfHwAsyncPumpPhase.Fatal || _phase == MfHwAsyncPumpPhase.Stopped)
        {
            return;
        }
        // The credit is refunded before the generation check, so a stale frame still gives its
        // credit back. This also happens while Draining.
        if (_inputCredits < MaxInputCredits)
        {
            _inputCredits++;
        }
        if (frame.Generation != _generation)
        {
            _staleDropped++;
            return;
        }
        // Trace at capacity 2: A is taken, leaving B and C, and is then rejected. B is evicted, C
        // is saved as the tail, and the queue is rebuilt as A then C.
        if (_queue.Count >= _capacity)
        {
            _queue.Dequeue();
            _droppedOldest++;
        }
        var tail = _queue.Count > 0 ? _queue.ToArray() : null;
        _queue.Clear();
        _queue.Enqueue(frame);
        if (tail != null)
        {
            foreach (var item in tail)
            {
                if (_queue.Count >= _capacity)
                {
                    _droppedOldest++;
                    break;
                }
                _queue.Enqueue(item);
            }
        }
    }

    /// <summary>
    /// Counting discarded frames as drops makes DroppedOldestCount include every frame that was
    /// removed without being taken.
    /// </summary>
    private void ClearQueueAsDropped()
    {
        while (_queue.Count > 0)
        {
            _queue.Dequeue();
            _droppedOldest++;
        }
    }
}

/// <summary>
/// A frame buffer plus its generation tag. Only the buffer is checked, for null; the size, duration
/// and key-frame flag are stored unchecked.
/// </summary>
internal readonly struct MfHwQueuedFrame
{
    public MfHwQueuedFrame(byte[] nv12, int width, int height, uint durationMs, long generation, bool forceKeyFrame)
    {
        Nv12 = nv12 ?? throw new ArgumentNullException(nameof(nv12));
        Width = width;
        Height = height;
        DurationMs = durationMs;
        Generation = generation;
        ForceKeyFrame = forceKeyFrame;
    }

    public byte[] Nv12 { get; }
    public int Width { get; }
    public int Height { get; }
    public uint DurationMs { get; }
    public long Generation { get; }
    public bool ForceKeyFrame { get; }
}
