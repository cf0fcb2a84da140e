/*
 * Reads the Windows activation state from local WMI and reduces it to a fixed dictionary of
 * bounded values: status, reason code, channel, grace minutes, evaluation end, KMS host and port,
 * and check time. Collect runs CollectCore under a token linked to the caller's with a 30-second
 * limit, and turns every failure other than caller cancellation into the unknown payload with a
 * short reason code. CollectCore reads the first licensing product row that has a partial key,
 * then makes a best-effort read of the licensing service row for KMS details. BuildActivation
 * shapes both the success and the unknown payloads. ContainsForbiddenKeys scans serialized output
 * against the forbidden key names.
 */
using System.Globalization;
using System.Management;
using System.Text.Json;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Windows activation / licensing posture (<c>system.activation</c> on
/// <c>inventory.device.profile</c>). All reads are local WMI (<c>root\cimv2</c>) — no network
/// poll to Microsoft activation servers.
///
/// <para>
/// Source: the Windows Software Licensing Service WMI classes <c>SoftwareLicensingProduct</c>
/// (per-product activation state, grace, channel, evaluation end) and
/// <c>SoftwareLicensingService</c> (KMS binding / discovery).
/// </para>
///
/// <para>MUST NOT read, persist, log, or emit: product key, partial product key, product key id,
/// offline installation id, or OA3 embedded OEM key. Only bounded enums + small integers cross
/// the wire.</para>
/// </summary>
public static class WindowsActivationCollector
{
    /// <summary>
    /// Used only inside the WHERE clause of the product query, to limit SoftwareLicensingProduct
    /// rows to this application ID.
    /// </summary>
    internal const string WindowsApplicationId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>
    /// Used twice: as the overall limit on the linked token in Collect, and as each searcher's WMI
    /// timeout. The token is only observed at explicit checks between rows, so a blocking WMI call
    /// is bounded by the searcher timeout.
    /// </summary>
    private static readonly TimeSpan SectionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Property names that MUST never appear on the wire (defence-in-depth).</summary>
    internal static readonly string[] ForbiddenPayloadKeys =
    {
        "product_key", "ProductKey", "productkey",
        "PartialProductKey", "partial_product_key",
        "ProductKeyID", "product_key_id",
        "OfflineInstallationId", "offline_installation_id",
        "OA3xOriginalProductKey"
    };

    /// <summary>
    /// Bounded activation posture. Returns <c>status = unknown</c> with a bounded
    /// <c>status_reason</c> on any collection failure; only caller cancellation is rethrown.
    /// </summary>
    public static Dictionary<string, object?> Collect(CancellationToken cancellationToken = default)
    {
        // Captured before any work so that every return path, including each failure payload,
        // reports the same check time.
        var checkedAt = DateTimeOffset.UtcNow;

        // Returns before any System.Management type is touched, so non-Windows hosts get a payload
        // instead of an exception.
        if (!OperatingSystem.IsWindows())
        {
            return CreateUnknown(checkedAt, "provider_unavailable");
        }

        try
        {
            // The linked source cancels either when the caller cancels or when SectionTimeout
            // elapses, whichever comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(SectionTimeout);
            return CollectCore(checkedAt, timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter sends only cancellations the caller did not request here, meaning the
            // timeout fired. Caller cancellation skips this clause and falls through to the
            // rethrow below, so the two clauses must keep this order.
            return CreateUnknown(checkedAt, "timeout");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is the only exception Collect lets escape.
            throw;
        }
        catch (ManagementException ex) when (IsAccessDenied(ex))
        {
            // This filtered clause must come before the general ManagementException clause;
            // otherwise access errors would be reported as provider_unavailable.
            return CreateUnknown(checkedAt, "access_denied");
        }
        catch (UnauthorizedAccessException)
        {
            return CreateUnknown(checkedAt, "access_denied");
        }
        catch (ManagementException)
        {
            return CreateUnknown(checkedAt, "provider_unavailable");
        }
        catch
        {
            // Any other failure becomes provider_unavailable, so callers only need to handle
            // cancellation.
            return CreateUnknown(checkedAt, "provider_unavailable");
        }
    }

    /// <summary>Maps <c>SoftwareLicensingProduct.LicenseStatus</c> → bounded wire enum.</summary>
    internal static string MapLicenseStatus(uint licenseStatus) => licenseStatus switch
    {
        0 => "unlicensed",
        1 => "licensed",
        2 => "oob_grace",
        3 => "oot_grace",
        4 => "non_genuine_grace",
        5 => "notification",
        6 => "extended_grace",
        _ => "unknown"
    };

    /// <summary>
    /// Maps the product key channel / description → bounded wire enum.
    /// <c>ProductKeyChannel</c> is tried first; <c>Description</c> is the fallback.
    /// </summary>
    internal static string MapChannel(string? productKeyChannel, string? description)
    {
        // The key channel wins when it is recognised. For example, ProductKeyChannel "Volume:GVLK"
        // gives volume_kms without Description being read.
        var fromKey = MapChannelToken(productKeyChannel);
        if (fromKey is not null)
        {
            return fromKey;
        }

        var fromDescription = MapChannelFromDescription(description);
        // If neither source matches a known token, the result is "unknown" and never null.
        return fromDescription ?? "unknown";
    }

    /// <summary>
    /// <c>LicenseStatusReason</c> is a 32-bit HRESULT. It is emitted as a bounded hex string
    /// (<c>0x%08X</c>) — never a free-text product message.
    /// </summary>
    internal static string? FormatStatusReason(uint? licenseStatusReason)
    {
        // Zero is treated as no reason, so the field is null rather than "0x00000000".
        if (licenseStatusReason is null || licenseStatusReason.Value == 0)
        {
            return null;
        }

        // Zero-padded uppercase hex of the raw value, for example 255 gives "0x000000FF".
        return "0x" + licenseStatusReason.Value.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>Conservative payload when WMI cannot be read.</summary>
    internal static Dictionary<string, object?> CreateUnknown(DateTimeOffset? lastCheckedAt = null, string? statusReason = null) =>
        BuildActivation(
            status: "unknown",
            statusReason: statusReason,
            channel: "unknown",
            gracePeriodRemainingMinutes: null,
            evaluationEndAt: null,
            kmsConfigured: false,
            kmsDiscoveredHost: null,
            kmsDiscoveredPort: null,
            lastCheckedAt: lastCheckedAt ?? DateTimeOffset.UtcNow);

    /// <summary>True when the serialized activation object contains any forbidden product-key/WMI key.</summary>
    internal static bool ContainsForbiddenKeys(JsonElement activation)
    {
        // A non-object root counts as clean. Recursion below only descends into object values, so
        // keys inside arrays are not examined.
        if (activation.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in activation.EnumerateObject())
        {
            foreach (var forbidden in ForbiddenPayloadKeys)
            {
                // The comparison ignores case, so "PRODUCT_KEY" or "offlineinstallationid" also
                // match.
                if (string.Equals(property.Name, forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (property.Value.ValueKind == JsonValueKind.Object && ContainsForbiddenKeys(property.Value))
            {
                return true;
            }
        }

        return false;
    }

    private static Dictionary<string, object?> CollectCore(DateTimeOffset checkedAt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The row is disposed when CollectCore returns. Null means no product row with a partial
        // key matched, and that is reported as provider_unavailable rather than as a failure.
        using var windowsProduct = QueryPrimaryWindowsProduct(ct);
        if (windowsProduct is null)
        {
            return CreateUnknown(checkedAt, "provider_unavailable");
        }

        ct.ThrowIfCancellationRequested();

        // A missing or unconvertible LicenseStatus yields "unknown" instead of aborting the
        // collection.
        var status = ReadUInt32(windowsProduct, "LicenseStatus") is { } ls
            ? MapLicenseStatus(ls)
            : "unknown";

        var statusReason = FormatStatusReason(ReadUInt32(windowsProduct, "LicenseStatusReason"));
        var channel = MapChannel(
            ReadString(windowsProduct, "ProductKeyChannel"),
            ReadString(windowsProduct, "Description"));

        int? gracePeriodRemainingMinutes = null;
        if (ReadUInt32(windowsProduct, "GracePeriodRemaining") is { } gracePeriod)
        {
            // WMI gives an unsigned value, so it is clamped before the cast. For example,
            // 4294967295 becomes 2147483647 rather than wrapping negative.
            gracePeriodRemainingMinutes = (int)Math.Min(gracePeriod, int.MaxValue);
            // A zero grace value carries no information outside a grace window.
            if (gracePeriodRemainingMinutes == 0
                && status is "licensed" or "unknown" or "unlicensed")
            {
                // For example, licensed with 0 gives null, while oob_grace with 0 keeps 0, so an
                // exhausted grace window stays visible.
                gracePeriodRemainingMinutes = null;
            }
        }

        // Accepts either a DateTime or a WMI date string; see ReadDateTimeOffset for the
        // conversion rules.
        var evaluationEndAt = ReadDateTimeOffset(windowsProduct, "EvaluationEndDate");

        // KMS binding is best-effort. A missing or unreadable licensing-service row must not
        // change the product's activation status.
        string? kmsHost = null;
        int? kmsPort = null;
        var kmsConfigured = false;

        // Only management and access exceptions are swallowed here. An OperationCanceledException
        // from the timeout still propagates to Collect, which discards the product data and
        // reports "timeout".
        try
        {
            ct.ThrowIfCancellationRequested();
            using var service = QueryLicensingService(ct);
            if (service is not null)
            {
                var configuredHost = ReadString(service, "KeyManagementServiceMachine");
                var discoveredHost = ReadString(service, "DiscoveredKeyManagementServiceMachineName");
                var configuredPort = ReadUInt32(service, "KeyManagementServicePort");
                var discoveredPort = ReadUInt32(service, "DiscoveredKeyManagementServiceMachinePort");

                // Configured means that either host name is present; a port on its own does not
                // count.
                kmsConfigured = !string.IsNullOrWhiteSpace(configuredHost)
                                || !string.IsNullOrWhiteSpace(discoveredHost);

                // The discovered host is preferred. For example, discovered "kms1" and configured
                // "kms2" emit "kms1".
                kmsHost = FirstNonEmpty(discoveredHost, configuredHost);

                var portToEmit = discoveredPort ?? configuredPort;
                // The discovered port is preferred as well. Zero or an out-of-range value such as
                // 70000 leaves the port null.
                if (portToEmit is > 0 and <= 65535)
                {
                    kmsPort = (int)portToEmit.Value;
                }
            }
        }
        catch (ManagementException ex) when (IsAccessDenied(ex))
        {
            // Service-level KMS telemetry is optional.
        }
        catch (UnauthorizedAccessException)
        {
            // Service-level KMS telemetry is optional.
        }
        catch (ManagementException)
        {
            // Service-level KMS telemetry is optional.
        }

        return BuildActivation(
            status: status,
            statusReason: statusReason,
            channel: channel,
            gracePeriodRemainingMinutes: gracePeriodRemainingMinutes,
            evaluationEndAt: evaluationEndAt,
            kmsConfigured: kmsConfigured,
            kmsDiscoveredHost: kmsHost,
            kmsDiscoveredPort: kmsPort,
            lastCheckedAt: checkedAt);
    }

    private static Dictionary<string, object?> BuildActivation(
        string status,
        string? statusReason,
        string channel,
        int? gracePeriodRemainingMinutes,
        DateTimeOffset? evaluationEndAt,
        bool kmsConfigured,
        string? kmsDiscoveredHost,
        int? kmsDiscoveredPort,
        DateTimeOffset lastCheckedAt)
    {
        // Blank hosts are normalised here too, because CreateUnknown passes values straight
        // through without ReadString's trimming.
        var kms = new Dictionary<string, object?>
        {
            ["configured"] = kmsConfigured,
            ["discovered_host"] = string.IsNullOrWhiteSpace(kmsDiscoveredHost) ? null : kmsDiscoveredHost,
            ["discovered_port"] = kmsDiscoveredPort
        };

        return new Dictionary<string, object?>
        {
            ["status"] = status,
            ["status_reason"] = statusReason,
            ["channel"] = channel,
            ["grace_period_remaining_minutes"] = gracePeriodRemainingMinutes,
            ["evaluation_end_at"] = evaluationEndAt,
            ["kms"] = kms,
            ["last_checked_at"] = lastCheckedAt
        };
    }

    private static ManagementObject? QueryPrimaryWindowsProduct(CancellationToken ct)
    {
        // Only the listed properties are selected, so the returned rows never carry key material.
        // PartialProductKey appears only as a filter in the WHERE clause.
        const string query =
            "SELECT LicenseStatus, LicenseStatusReason, GracePeriodRemaining, ProductKeyChannel, Description, EvaluationEndDate " +
            "FROM SoftwareLicensingProduct WHERE ApplicationID = '" +
            WindowsApplicationId +
            "' AND PartialProductKey IS NOT NULL";

        using var searcher = CreateSearcher(query);
        using var collection = searcher.Get();
        // The first row is kept and the rest are disposed at once. With several matching products,
        // the choice follows WMI's enumeration order.
        ManagementObject? primary = null;
        foreach (ManagementObject row in collection)
        {
            ct.ThrowIfCancellationRequested();
            if (primary is null)
            {
                primary = row;
            }
            else
            {
                row.Dispose();
            }
        }

        return primary;
    }

    /// <summary>
    /// Mirrors the product query: the first service row is returned to the caller to dispose, and
    /// any further rows are disposed here.
    /// </summary>
    private static ManagementObject? QueryLicensingService(CancellationToken ct)
    {
        const string query =
            "SELECT KeyManagementServiceMachine, KeyManagementServicePort, " +
            "DiscoveredKeyManagementServiceMachineName, DiscoveredKeyManagementServiceMachinePort " +
            "FROM SoftwareLicensingService";

        using var searcher = CreateSearcher(query);
        using var collection = searcher.Get();
        ManagementObject? first = null;
        foreach (ManagementObject row in collection)
        {
            ct.ThrowIfCancellationRequested();
            if (first is null)
            {
                first = row;
            }
            else
            {
                row.Dispose();
            }
        }

        return first;
    }

    /// <summary>
    /// The query-only constructor uses the default local scope, which is root\cimv2 as the class
    /// comment states. The timeout bounds each WMI call.
    /// </summary>
    private static ManagementObjectSearcher CreateSearcher(string query)
    {
        var searcher = new ManagementObjectSearcher(query);
        searcher.Options.Timeout = SectionTimeout;
        return searcher;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Exact matches cover the volume and
    /// retail tokens, a prefix match covers OEM, and substring matches cover subscription and
    /// evaluation.
    /// </summary>
    private static string? MapChannelToken(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var token = raw.Trim();

        if (token.Equals("Retail", StringComparison.OrdinalIgnoreCase))
        {
            return "retail";
        }

        // Any OEM-prefixed token matches, for example "OEM:DM" gives oem.
        if (token.StartsWith("OEM", StringComparison.OrdinalIgnoreCase))
        {
            return "oem";
        }

        if (token.Equals("Volume:MAK", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("MAK", StringComparison.OrdinalIgnoreCase))
        {
            return "volume_mak";
        }

        if (token.Equals("Volume:GVLK", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("GVLK", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Volume:KMS", StringComparison.OrdinalIgnoreCase))
        {
            return "volume_kms";
        }

        if (token.Equals("Volume:AD", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("AD", StringComparison.OrdinalIgnoreCase))
        {
            return "volume_ad";
        }

        if (token.Contains("Subscription", StringComparison.OrdinalIgnoreCase))
        {
            return "subscription";
        }

        if (token.Contains("Evaluation", StringComparison.OrdinalIgnoreCase) ||
            token.Contains("Timebased", StringComparison.OrdinalIgnoreCase) ||
            token.Contains("TimeBased", StringComparison.OrdinalIgnoreCase))
        {
            return "evaluation";
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive substring search in a fixed order where the first hit wins. For example,
    /// text containing both "RETAIL" and "MAK" gives volume_mak, because MAK is tested first.
    /// </summary>
    private static string? MapChannelFromDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        var text = description;
        if (ContainsToken(text, "VOLUME_KMSCLIENT") ||
            ContainsToken(text, "VOLUME_KMS") ||
            ContainsToken(text, "GVLK"))
        {
            return "volume_kms";
        }

        if (ContainsToken(text, "VOLUME_MAK") || ContainsToken(text, "MAK"))
        {
            return "volume_mak";
        }

        if (ContainsToken(text, "VOLUME_AD") || ContainsToken(text, "AD_ACTIVATION"))
        {
            return "volume_ad";
        }

        if (ContainsToken(text, "CHANNEL_OEM") || ContainsToken(text, "OEM:"))
        {
            return "oem";
        }

        if (ContainsToken(text, "CHANNEL_RETAIL") || ContainsToken(text, "RETAIL"))
        {
            return "retail";
        }

        if (ContainsToken(text, "SUBSCRIPTION"))
        {
            return "subscription";
        }

        if (ContainsToken(text, "TIMEBASED") || ContainsToken(text, "EVALUATION") || ContainsToken(text, "EVAL"))
        {
            return "evaluation";
        }

        return null;
    }

    private static bool ContainsToken(string haystack, string token) =>
        haystack.Contains(token, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing privilege is reported the same way as an access-denied error.
    /// </summary>
    private static bool IsAccessDenied(ManagementException ex) =>
        ex.ErrorCode is ManagementStatus.AccessDenied or ManagementStatus.PrivilegeNotHeld;

    /// <summary>
    /// Any exception, such as a property that is not on the object, gives null. Values are trimmed,
    /// and blank text becomes null.
    /// </summary>
    private static string? ReadString(ManagementBaseObject obj, string property)
    {
        try
        {
            var value = obj[property];
            if (value is null || value is DBNull)
            {
                return null;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A value that cannot convert, such as a negative number or non-numeric text, throws inside
    /// Convert and becomes null.
    /// </summary>
    private static uint? ReadUInt32(ManagementBaseObject obj, string property)
    {
        try
        {
            var value = obj[property];
            if (value is null || value is DBNull)
            {
                return null;
            }

            return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries a DateTime value first, then a WMI date string, then general parsing. Any failure
    /// gives null.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(ManagementBaseObject obj, string property)
    {
        try
        {
            var value = obj[property];
            if (value is null || value is DBNull)
            {
                return null;
            }

            if (value is DateTime dt)
            {
                // Years outside 1602–9998 give null rather than a value near the DateTime limits.
                if (dt.Year is < 1602 or > 9998)
                {
                    return null;
                }

                // SpecifyKind relabels the value as UTC without shifting it, unlike the string
                // path below, which converts from local time.
                return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc));
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Only text that starts with a digit and is at least 14 characters long, the length of
            // the yyyymmddHHMMSS prefix of a WMI date string, is tried with the converter.
            if (text.Length >= 14 && char.IsDigit(text[0]))
            {
                try
                {
                    var converted = ManagementDateTimeConverter.ToDateTime(text);
                    if (converted.Year is < 1602 or > 9998)
                    {
                        return null;
                    }

                    // The converter returns local time; it is shifted to UTC.
                    return new DateTimeOffset(converted.ToUniversalTime());
                }
                catch
                {
                    // Fall through to generic parsing.
                }
            }

            // Text without an offset is read as UTC, so the result never depends on the machine's
            // time zone.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return parsed.ToUniversalTime();
            }
        }
        catch
        {
            // Optional best-effort field.
        }

        return null;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, untrimmed, or null if none
    /// qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
