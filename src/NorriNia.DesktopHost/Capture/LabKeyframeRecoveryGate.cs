using System.Threading;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// Rate limits keyframe recovery PLI/FIR handling.
/// Inline PLI/FIR only — no background keyframe timer.
/// </summary>
internal static class LabKeyframeRecoveryGate
{
    public const int DefaultMinIntervalMs = 500;

    /// <summary>
    /// Returns true when recovery may proceed; updates <paramref name="lastEnterTicks"/>.
    /// </summary>
    public static bool TryEnter(
        ref long lastEnterTicks,
        int minIntervalMs = DefaultMinIntervalMs)
    {
        // A negative interval is treated as zero, so only a clock reading behind the stored value
        // would refuse.
        if (minIntervalMs < 0)
        {
            minIntervalMs = 0;
        }

        // TickCount64 is monotonic milliseconds, so the interval comparison needs no unit
        // conversion.
        var nowTicks = Environment.TickCount64;
        while (true)
        {
            var observed = Interlocked.Read(ref lastEnterTicks);
            if (nowTicks - observed < minIntervalMs)
            {
                return false;
            }

            // CAS loop: if another thread stamped first, re-read and test against its stamp. Only
            // one concurrent caller per interval wins.
            if (Interlocked.CompareExchange(ref lastEnterTicks, nowTicks, observed) == observed)
            {
                return true;
            }
        }
    }
}
