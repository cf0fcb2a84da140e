using System.Globalization;

namespace NorriNia.Contracts.Ipc;

/// <summary>
/// DataChannel wire helpers for network-adaptive feedback.
/// Shared by C#, embedded JS in video.html, and unit tests.
/// </summary>
public static class NetFeedbackWire
{
    /// <summary>Client → Host periodic feedback.</summary>
    public const string FeedbackType = "net.feedback";

    /// <summary>Host → Client echo for RTT / queue estimation.</summary>
    public const string EchoType = "net.echo";

    /// <summary>Default feedback interval.</summary>
    public const int IntervalMs = 500;

    /// <summary>Largest interval accepted on the wire.</summary>
    public const int MaxIntervalMs = 10000;

    /// <summary>Largest recv_kbps accepted (bounded metadata).</summary>
    public const int MaxRecvKbps = 1000000;

    /// <summary>Largest loss_pm accepted.</summary>
    public const int MaxLossPerMille = 1000;

    /// <summary>Largest rtt_ms / queue_ms accepted (60 s).</summary>
    public const int MaxRttMs = 60000;

    /// <summary>Token is non-negative and monotonic within the match (not proof-of-work).</summary>
    public const long TokenMask = 0x7FFF_FFFFL;

    public static string BuildFeedback(
        long token,
        int intervalMs,
        int recvKbps,
        int lossPerMille,
        int rttMs,
        int queueMs)
    {
        // Out-of-range inputs are clamped, never rejected. For example, intervalMs 0 becomes 1,
        // recvKbps -5 becomes 0, and lossPerMille 1500 becomes 1000.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{{\"v\":1,\"type\":\"{FeedbackType}\",\"t\":{token & TokenMask},\"interval_ms\":{Math.Clamp(intervalMs, 1, MaxIntervalMs)},\"recv_kbps\":{Math.Clamp(recvKbps, 0, MaxRecvKbps)},\"loss_pm\":{Math.Clamp(lossPerMille, 0, MaxLossPerMille)},\"rtt_ms\":{ClampOptionalMs(rttMs)},\"queue_ms\":{ClampOptionalMs(queueMs)}}}");
    }

    public static string BuildEcho(long token)
    {
        // The token is masked to 31 bits, so a negative or large long goes out as a non-negative
        // value. For example, -1 becomes 2147483647.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{{\"v\":1,\"type\":\"{EchoType}\",\"t\":{token & TokenMask}}}");
    }

    /// <summary>
    /// Any negative value is normalised to -1, meaning not measured. Other values are capped at
    /// 60000, so 90000 becomes 60000.
    /// </summary>
    private static int ClampOptionalMs(int value)
    {
        if (value < 0)
        {
            return -1;
        }

        return Math.Min(value, MaxRttMs);
    }
}
