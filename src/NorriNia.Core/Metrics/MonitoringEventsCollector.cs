/*
 * Queries Windows event logs for the records allowed by MonitoringAllowlists.EventRules and turns
 * them into MonitoringEventPayload items. Collect groups the rules by channel, and
 * CollectFromChannel builds one XPath query per channel from the provider and event-ID pairs plus
 * a time filter. ReadQuery walks the results newest first, rechecks each record against the rules,
 * and appends matches to a shared hits list. That list is the only shared state; each stage stops
 * once it holds MaxEventsPerBatch items, and a channel's errors are swallowed so other channels
 * still run. Off Windows the result is always empty.
 */
using System.Diagnostics.Eventing.Reader;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Jobs;

namespace NorriNia.Core.Metrics;

/// <summary>
/// Reads allowlisted Windows event log records (read-only, last hour by default,
/// newest first, capped per batch).
/// </summary>
public static class MonitoringEventsCollector
{
    /// <summary>
    /// Window used when the caller passes no start time.
    /// </summary>
    private static readonly TimeSpan Lookback = TimeSpan.FromHours(1);

    public static IReadOnlyList<MonitoringEventPayload> Collect(
        DateTimeOffset? sinceUtc = null)
    {
        if (!OperatingSystem.IsWindows())
            return Array.Empty<MonitoringEventPayload>();

        var rules = MonitoringAllowlists.EventRules;
        if (rules.Length == 0 || rules.Length > MonitoringAllowlists.MaxEventRules)
            return Array.Empty<MonitoringEventPayload>();

        // AgentMetricsCollector passes the oldest sample time of the batch; without it the last
        // hour is read.
        var since = sinceUtc ?? DateTimeOffset.UtcNow.Subtract(Lookback);
        var hits = new List<MonitoringEventPayload>(MonitoringAllowlists.MaxEventsPerBatch);

        // Grouping is case-insensitive on the channel, so the current rules produce three queries:
        // System, Application and the Defender operational log.
        foreach (var group in rules.GroupBy(r => r.Channel, StringComparer.OrdinalIgnoreCase))
        {
            if (hits.Count >= MonitoringAllowlists.MaxEventsPerBatch)
                break;
            try
            {
                CollectFromChannel(group.Key, group.ToArray(), since, hits);
            }
            catch
            {
                // Per-channel failure graceful — continue other channels.
            }
        }

        // Each channel is read newest first, but channels are read one after another, so the
        // merged list is re-sorted by time descending before the cap is applied.
        hits.Sort((a, b) => b.At.CompareTo(a.At));
        if (hits.Count > MonitoringAllowlists.MaxEventsPerBatch)
            hits.RemoveRange(MonitoringAllowlists.MaxEventsPerBatch, hits.Count - MonitoringAllowlists.MaxEventsPerBatch);
        return hits;
    }

    /// <summary>Maps an in-memory event sample through allowlist + truncation (tests & fuzz).</summary>
    public static MonitoringEventPayload? TryMapAllowlisted(
        string provider,
        int eventId,
        string level,
        DateTimeOffset at,
        string? message)
    {
        // Only provider and event ID are checked here; the rule's channel is ignored.
        if (!IsAllowlisted(provider, eventId))
            return null;
        // Blank levels become information and others are trimmed and lowercased; the message goes
        // through the same redaction and truncation as live events.
        return new MonitoringEventPayload
        {
            Provider = provider,
            EventId = eventId,
            Level = string.IsNullOrWhiteSpace(level) ? "information" : level.Trim().ToLowerInvariant(),
            At = at,
            MessageTruncated = MonitoringAllowlists.TruncateEventMessage(message),
        };
    }

    /// <summary>
    /// Provider match is case-insensitive and the event ID must match exactly; a listed provider
    /// with a different ID does not match.
    /// </summary>
    public static bool IsAllowlisted(string provider, int eventId)
    {
        foreach (var r in MonitoringAllowlists.EventRules)
        {
            if (r.EventId == eventId &&
                string.Equals(r.Provider, provider, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void CollectFromChannel(
        string channel,
        MonitoringEventRule[] channelRules,
        DateTimeOffset since,
        List<MonitoringEventPayload> hits)
    {
        var clauses = new List<string>(channelRules.Length);
        foreach (var r in channelRules)
        {
            // Provider names are placed inside single-quoted XPath literals, so apostrophes are
            // escaped first.
            var p = EscapeXPathLiteral(r.Provider);
            clauses.Add($"(Provider[@Name='{p}'] and EventID={r.EventId})");
        }

        // Time-filtered query; ReverseDirection for newest first.
        _ = since.UtcDateTime.ToFileTimeUtc();
        // Example for two EventLog rules: *[System[TimeCreated[@SystemTime>='…'] and
        // ((Provider[@Name='EventLog'] and EventID=6008) or (Provider[@Name='EventLog'] and
        // EventID=6005))]], with the time in UTC round-trip format.
        var xpath = $"*[System[TimeCreated[@SystemTime>='{since.UtcDateTime:o}'] and ({string.Join(" or ", clauses)})]]";

        try
        {
            // ReverseDirection returns records newest first, which ReadQuery relies on to stop at
            // the first record older than since.
            var query = new EventLogQuery(channel, PathType.LogName, xpath)
            {
                ReverseDirection = true,
            };
            ReadQuery(query, channelRules, since, hits);
        }
        catch (EventLogNotFoundException)
        {
            // Log disabled — graceful.
        }
        catch
        {
            // Fallback: query without time filter but with provider/id clauses.
            try
            {
                // If the filtered query fails for any reason other than a missing log, the same
                // provider/ID clauses are retried without the time condition; ReadQuery's own
                // since check then bounds the results.
                var query = new EventLogQuery(channel, PathType.LogName,
                    $"*[System[({string.Join(" or ", clauses)})]]")
                {
                    ReverseDirection = true,
                };
                ReadQuery(query, channelRules, since, hits);
            }
            catch
            {
                // Graceful — other channels still run.
            }
        }
    }

    private static void ReadQuery(
        EventLogQuery query,
        MonitoringEventRule[] channelRules,
        DateTimeOffset since,
        List<MonitoringEventPayload> hits)
    {
        using var reader = new EventLogReader(query);
        // At most MaxEventsPerBatch reads happen per query, and a record that fails the rule check
        // still uses up a read, so one query can add fewer than 20 hits even when older matches
        // exist.
        for (var i = 0; i < MonitoringAllowlists.MaxEventsPerBatch; i++)
        {
            if (hits.Count >= MonitoringAllowlists.MaxEventsPerBatch)
                return;

            EventRecord? record;
            try
            {
                // A read error ends this query but keeps the hits already added.
                record = reader.ReadEvent();
            }
            catch
            {
                return;
            }

            if (record == null)
                return;

            using (record)
            {
                // A record without a creation time is stamped with the current time, so it always
                // passes the since check.
                var at = record.TimeCreated.HasValue
                    ? new DateTimeOffset(record.TimeCreated.Value.ToUniversalTime())
                    : DateTimeOffset.UtcNow;
                // Because results arrive newest first, the first record older than since ends the
                // read.
                if (at < since)
                    return;

                var provider = record.ProviderName ?? string.Empty;
                var id = record.Id;
                // Records matching none of this channel's rules are skipped, with the provider
                // compared case-insensitively.
                if (!channelRules.Any(r =>
                        r.EventId == id &&
                        string.Equals(r.Provider, provider, StringComparison.OrdinalIgnoreCase)))
                    continue;

                string? message = null;
                try
                {
                    // A record whose description cannot be formatted is still reported, with an
                    // empty message after truncation.
                    message = record.FormatDescription();
                }
                catch
                {
                    message = null;
                }

                var level = MapLevel(record.Level);
                hits.Add(new MonitoringEventPayload
                {
                    Provider = provider,
                    EventId = id,
                    Level = level,
                    At = at,
                    MessageTruncated = MonitoringAllowlists.TruncateEventMessage(message),
                });
            }
        }
    }

    /// <summary>
    /// Maps Windows event levels 1 to 5; 0, null and any other value are reported as information.
    /// </summary>
    private static string MapLevel(byte? level)
    {
        return level switch
        {
            1 => "critical",
            2 => "error",
            3 => "warning",
            4 => "information",
            5 => "verbose",
            _ => "information",
        };
    }

    private static string EscapeXPathLiteral(string value)
        => value.Replace("'", "&apos;", StringComparison.Ordinal);
}
