using System.Collections.Concurrent;

namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Агрегат причин ack-кода инъектора для диагностических логов (без координат/текста оператора).
/// Нормализация строки причины: интеграционные <c>ok=false reason=…</c> сопоставляются с тем же набором ключей,
/// что и внутренние коды инъекции.
/// </summary>
internal sealed class LabInputAckReasonTallies
{
    /// <summary>
    /// Keys are already-normalized reason buckets; ordinal comparison keeps "ok" and "OK" as
    /// separate buckets.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _counts = new(StringComparer.Ordinal);

    public void Observe(bool ok, string? reason)
    {
        // Counting is skipped entirely when diagnostics are off, so Format stays empty in that
        // mode.
        if (!LabSecureHostInputDiag.IsEnabled())
        {
            return;
        }

        var bucket = Normalize(ok, reason);
        // Atomic increment; concurrent acks for the same bucket never lose a count.
        _counts.AddOrUpdate(bucket, 1, static (_, n) => n + 1);
    }

    /// <summary>Таймаут <see cref="SessionInjectOrchestrator"/> до ответа инъектора (reason не передаётся по контракту).</summary>
    public void ObserveTimeout()
    {
        Observe(ok: false, reason: "ack_timeout");
    }

    public string Format()
    {
        if (_counts.IsEmpty)
        {
            return "";
        }

        // Sorted by key so repeated log lines line up; capped at 32 buckets so the log line stays
        // bounded.
        return string.Join(
            ',',
            _counts.OrderBy(kv => kv.Key, StringComparer.Ordinal).Take(32).Select(kv => $"{kv.Key}={kv.Value}"));
    }

    private static string Normalize(bool ok, string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return ok ? "ok" : "fail";
        }

        // Reasons over 64 chars are cut, e.g. a 100-char reason keeps only its first 64.
        var trimmed = reason.Trim();
        if (trimmed.Length > 64)
        {
            trimmed = trimmed.Substring(0, 64);
        }

        // Защита от случайных длинных/опасных строк в форме «ок false» с координатами.
        if (trimmed.Contains('=', StringComparison.Ordinal) &&
            (trimmed.Contains("Abs", StringComparison.OrdinalIgnoreCase) ||
             trimmed.Contains("x=", StringComparison.OrdinalIgnoreCase)))
        {
            // Any reason with '=' plus "Abs" or "x=" collapses to one bucket so coordinates never
            // reach the log.
            return ok ? "ok_sanitized" : "fail_sanitized";
        }

        return trimmed;
    }
}
