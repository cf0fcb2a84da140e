/*
 * Holds per-encoder diagnostic counters that any thread can bump or read through Interlocked,
 * along with the backend kind and hardware-fallback flag fixed at construction. Encoders call the
 * On* methods as events occur, and readers get consistent 64-bit values from the properties.
 */
using System.Threading;

namespace NorriNia.DesktopHost.Capture;

/// <summary>Structured encoder diagnostics for production triage (no raw pixels / access units).</summary>
internal sealed class LabH264EncoderDiag
{
    private long _encodedSamples;
    private long _encodeFailures;
    private long _asyncNeedInput;
    private long _asyncHaveOutput;
    private long _asyncDroppedOldest;
    private long _asyncDrainComplete;
    private long _asyncFormatChange;

    public LabH264EncoderDiag(LabH264EncoderKind backend, bool mfHwFallback)
    {
        Backend = backend;
        MfHwFallback = mfHwFallback;
    }

    public LabH264EncoderKind Backend { get; }

    public bool MfHwFallback { get; }

    public long EncodedSamples => Interlocked.Read(ref _encodedSamples);

    public long EncodeFailures => Interlocked.Read(ref _encodeFailures);

    public long AsyncNeedInput => Interlocked.Read(ref _asyncNeedInput);

    public long AsyncHaveOutput => Interlocked.Read(ref _asyncHaveOutput);

    public long AsyncDroppedOldest => Interlocked.Read(ref _asyncDroppedOldest);

    public long AsyncDrainComplete => Interlocked.Read(ref _asyncDrainComplete);

    public long AsyncFormatChange => Interlocked.Read(ref _asyncFormatChange);

    public void OnEncodedSample() => Interlocked.Increment(ref _encodedSamples);

    public void OnEncodeFailure() => Interlocked.Increment(ref _encodeFailures);

    public void OnAsyncNeedInput() => Interlocked.Increment(ref _asyncNeedInput);

    public void OnAsyncHaveOutput() => Interlocked.Increment(ref _asyncHaveOutput);

    public void OnAsyncDroppedOldest() => Interlocked.Increment(ref _asyncDroppedOldest);

    /// <summary>
    /// Adds a batch of dropped samples; a zero or negative count leaves the counter unchanged.
    /// </summary>
    public void OnAsyncDroppedOldest(long count)
    {
        if (count > 0)
        {
            Interlocked.Add(ref _asyncDroppedOldest, count);
        }
    }

    public void OnAsyncDrainComplete() => Interlocked.Increment(ref _asyncDrainComplete);

    public void OnAsyncFormatChange() => Interlocked.Increment(ref _asyncFormatChange);

    /// <summary>
    /// MfHw maps to "mfhw", and every other backend kind reports "ffmpeg".
    /// </summary>
    public string BackendWire =>
        Backend == LabH264EncoderKind.MfHw ? "mfhw" : "ffmpeg";
}
