/*
 * Gathers the Windows security state into snake_case dictionaries. Collect gives up early on
 * non-Windows and otherwise calls CollectCore under a 30-second budget linked to the caller's
 * token. CollectCore then runs five sections in a fixed order: Secure Boot and firewall from the
 * registry, and TPM, BitLocker volumes and antivirus products through WMI, with a Defender query
 * as the antivirus fallback. Each section catches its own exceptions and reports null fields or an
 * empty list, so cancellation surfaces only at the token checks between sections. On an internal
 * timeout, Collect swaps the whole result for the CreateUnknown shape, while a cancel from the
 * caller is rethrown. ForbiddenPayloadKeys and ContainsForbiddenKeys let tests scan serialized
 * output for key-material property names.
 */
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Sammelt Windows-Sicherheitszustand: Secure Boot, TPM, BitLocker (Status ohne
/// Recovery-Key-Materie), Firewall-Profile und registrierte Antivirus-Produkte.
/// </summary>
public static class WindowsSecurityCollector
{
    /// <summary>Gesamtlimit pro Lauf ~30 s, zugleich WMI-Timeout je Abfrage.</summary>
    private static readonly TimeSpan SectionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Verbotene JSON-Property-Namen (case-insensitiv, rekursiv) — BitLocker Recovery-Key/-Passwort.
    /// </summary>
    internal static readonly string[] ForbiddenPayloadKeys =
    [
        "RecoveryPassword",
        "recovery_password",
        "NumericalPassword",
        "numerical_password",
        "RecoveryKey",
        "recovery_key",
        "BitLockerRecoveryKey",
        "bitlocker_recovery_key",
        "KeyProtector",
        "key_protector",
        "GetKeyProtectors",
        "UnlockKey",
        "unlock_key"
        ,
        // Inventory secret exclusions
        "product_key",
        "ProductKey",
        "PartialProductKey",
        "UninstallString",
        "QuietUninstallString",
        "wifi_password",
        "WiFiPassword",
        "psk",
        "clipboard",
        "keystrokes",
        "screen_frame"
    ];

    /// <summary>
    /// Erfasst alle Sicherheitsabschnitte mit eigenem Cancellation-Linked-Budget; bei Timeout oder Fehler
    /// ein vollständiges unknown-Objekt (nie ein halbes security-Objekt).
    /// </summary>
    public static Dictionary<string, object?> Collect(CancellationToken cancellationToken = default)
    {
        // Non-Windows platforms get the unknown shape without touching the registry or WMI, so
        // callers always see the same five top-level keys.
        if (!OperatingSystem.IsWindows())
        {
            return CreateUnknown();
        }

        try
        {
            // The linked source fires when the caller cancels or when 30 seconds pass, and
            // disposing it at the end of the try also drops its timer.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(SectionTimeout);
            // The token does not interrupt a WMI call or registry read that is already running;
            // each WMI query is bounded separately by the timeout set in CreateSearcher.
            return CollectCore(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter sends here only the case where the internal 30-second budget expired and
            // the caller did not cancel, and any results gathered so far are discarded.
            return CreateUnknown();
        }
        catch (OperationCanceledException)
        {
            // A cancel requested by the caller is passed on unchanged rather than turned into
            // unknown data.
            throw;
        }
        catch
        {
            // The section methods catch their own exceptions, so this branch only sees other
            // failures raised while CollectCore runs.
            return CreateUnknown();
        }
    }

    /// <summary>Vollständiges unknown-Snake_Case-Objekt (Ersatz bei Gesamt-Timeout).</summary>
    internal static Dictionary<string, object?> CreateUnknown() =>
        new()
        {
            ["secure_boot"] = BuildSecureBoot(null, null),
            ["tpm"] = BuildTpm(null, null, null),
            ["bitlocker"] = Array.Empty<Dictionary<string, object?>>(),
            ["antivirus"] = Array.Empty<Dictionary<string, object?>>(),
            ["firewall"] = BuildFirewall(null, null, null)
        };

    /// <summary>
    /// Nulls pass through as unknown values; CollectSecureBoot uses (false, false) when the State
    /// key is missing and (true, null) when only the value is missing.
    /// </summary>
    internal static Dictionary<string, object?> BuildSecureBoot(bool? supported, bool? enabled) =>
        new()
        {
            ["supported"] = supported,
            ["enabled"] = enabled
        };

    /// <summary>
    /// Blank versions become null and others are trimmed, so " 2.0 " is stored as "2.0".
    /// </summary>
    internal static Dictionary<string, object?> BuildTpm(bool? present, bool? ready, string? version) =>
        new()
        {
            ["present"] = present,
            ["ready"] = ready,
            ["version"] = string.IsNullOrWhiteSpace(version) ? null : version.Trim()
        };

    /// <summary>Firewall ist Top-Level (nicht verschachtelt unter sicherheit) — drei Profil-Booleans, kein unknown-Wrapper.</summary>
    internal static Dictionary<string, object?> BuildFirewall(
        bool? domain,
        bool? privateProfile,
        bool? publicProfile) =>
        new()
        {
            ["domain_profile"] = domain,
            ["private_profile"] = privateProfile,
            ["public_profile"] = publicProfile
        };

    /// <summary>Volume-Schutzstatus 0=off, 1=on, 2=unknown.</summary>
    internal static string MapBitLockerProtectionStatus(uint? protectionStatus)
    {
        // A null status, meaning the property was missing or unreadable, maps to "unknown", as do
        // 2 and every value above 2, so 5 also gives "unknown".
        if (protectionStatus is not { } status)
        {
            return "unknown";
        }

        return status switch
        {
            0 => "off",
            1 => "on",
            2 => "unknown",
            _ => "unknown"
        };
    }

    /// <summary>CIM-Werte 0–7 auf Namen der Verschlüsselungsmethode.</summary>
    internal static string? MapBitLockerEncryptionMethod(uint? method) =>
        method switch
        {
            0 => "none",
            1 => "AES-128-DIFFUSER",
            2 => "AES-256-DIFFUSER",
            3 => "AES-128",
            4 => "AES-256",
            5 => "HARDWARE",
            6 => "XTS-AES-128",
            7 => "XTS-AES-256",
            _ => null
        };

    /// <summary>
    /// Mappt AntiVirusProduct.productState (Windows Security Center) auf enabled/realtime_protection.
    /// Scanner-Byte (Bit 8–15): 00 = aus, 01 = pausiert, 16 = aktiv → enabled; 00 → false,
    /// 16 → true → realtime_protection. Das niedrige Byte (Bit 0–7) gibt nur an, ob die
    /// Signaturen aktuell sind.
    /// </summary>
    internal static (bool? Enabled, bool? RealTimeProtection) MapAntivirusProductState(uint productState)
    {
        // Example: productState 0x00061000 gives scannerByte 0x10 (16, enabled and realtime
        // true); 0x00060010 gives scannerByte 0 (both false).
        var scannerByte = (productState >> 8) & 0xFF;

        // Paused (1) counts as not enabled. Any scanner byte other than 0, 1 or 16, for example
        // 0x11, leaves enabled null rather than guessing.
        bool? enabled = scannerByte switch
        {
            0 => false,
            1 => false,
            16 => true,
            _ => null
        };

        // This differs from enabled only for byte 1: a paused scanner gives enabled false and
        // realtime null.
        bool? realtime = scannerByte switch
        {
            0 => false,
            16 => true,
            _ => null
        };

        return (enabled, realtime);
    }

    /// <summary>Rekursive case-insensitive Suche verbotener Keys in einem security-Objekt (für Tests).</summary>
    internal static bool ContainsForbiddenKeys(System.Text.Json.JsonElement security)
    {
        // Strings, numbers, booleans and null carry no property names, so they can never match,
        // and only objects and arrays are searched.
        if (security.ValueKind is not (System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array))
        {
            return false;
        }

        // An array has no names of its own, so each element is searched in turn and the first hit
        // ends the search.
        if (security.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in security.EnumerateArray())
            {
                if (ContainsForbiddenKeys(item))
                {
                    return true;
                }
            }

            return false;
        }

        // Only property names are compared, never values, so a string value that equals a
        // forbidden word does not count.
        foreach (var prop in security.EnumerateObject())
        {
            foreach (var forbidden in ForbiddenPayloadKeys)
            {
                // The comparison is ordinal and case-insensitive but exact, so "recoverypassword"
                // matches while "RecoveryPassword2" does not.
                if (string.Equals(prop.Name, forbidden, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Nested objects and arrays are searched recursively, so a forbidden key inside an
            // entry of the bitlocker or antivirus arrays is found too.
            if (prop.Value.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array &&
                ContainsForbiddenKeys(prop.Value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each section swallows its own exceptions, including a cancellation raised inside its WMI
    /// loop. The checks placed before each section are therefore where a caller cancel or the
    /// 30-second timeout actually reaches Collect.
    /// </summary>
    private static Dictionary<string, object?> CollectCore(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Secure Boot reads only the registry and takes no token.
        var secureBoot = CollectSecureBoot();

        ct.ThrowIfCancellationRequested();
        var tpm = CollectTpm(ct);

        ct.ThrowIfCancellationRequested();
        // BitLocker can return only the volumes read before a failure, so its list may be partial.
        var bitlocker = CollectBitLocker(ct);

        ct.ThrowIfCancellationRequested();
        var antivirus = CollectAntivirus(ct);

        ct.ThrowIfCancellationRequested();
        // Firewall runs last and no check follows it, so a cancel that arrives during this step
        // still lets the full result return.
        var firewall = CollectFirewall();

        return new Dictionary<string, object?>
        {
            ["secure_boot"] = secureBoot,
            ["tpm"] = tpm,
            ["bitlocker"] = bitlocker,
            ["antivirus"] = antivirus,
            ["firewall"] = firewall
        };
    }

    private static Dictionary<string, object?> CollectSecureBoot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            if (key is null)
            {
                // spec: unterstützt → false, aktiv → false
                return BuildSecureBoot(false, false);
            }

            var raw = key.GetValue("UEFISecureBootEnabled");
            if (raw is null)
            {
                // spec: unterstützt → true, aktiv → unknown
                return BuildSecureBoot(true, null);
            }

            // Any nonzero value counts as enabled, so 1 gives true and 0 gives false. A value that
            // cannot be converted to Int32 throws and falls into the catch-all as unknown.
            var enabled = Convert.ToInt32(raw, CultureInfo.InvariantCulture) != 0;
            // spec: unterstützt → true, aktiv → true|false
            return BuildSecureBoot(true, enabled);
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure means the state could not be read, so both fields become null
            // rather than false.
            return BuildSecureBoot(null, null);
        }
        catch (System.Security.SecurityException)
        {
            return BuildSecureBoot(null, null);
        }
        catch
        {
            return BuildSecureBoot(null, null);
        }
    }

    private static Dictionary<string, object?> CollectTpm(CancellationToken ct)
    {
        try
        {
            // The query selects only the four properties read below, and only the first Win32_Tpm
            // instance is used.
            using var searcher = CreateSearcher(@"root\cimv2\Security\MicrosoftTpm", "SELECT IsActivated_InitialValue, IsEnabled_InitialValue, IsOwned_InitialValue, SpecVersion FROM Win32_Tpm");
            using var instances = searcher.Get();
            ManagementObject? first = null;
            // The whole result set is enumerated so that every extra instance gets disposed, while
            // only the first is kept for reading.
            foreach (var item in instances)
            {
                // A cancellation thrown here is caught by this method's catch-all, which yields an
                // all-null TPM; the next check in CollectCore then raises it.
                ct.ThrowIfCancellationRequested();
                if (first is null)
                {
                    first = (ManagementObject)item;
                }
                else
                {
                    item.Dispose();
                }
            }

            if (first is null)
            {
                // spec: kein TPM — present false; ready false bei unbrauchbarem/fehlendem Modul
                return BuildTpm(false, false, null);
            }

            using (first)
            {
                var activated = ReadBool(first, "IsActivated_InitialValue");
                var enabled = ReadBool(first, "IsEnabled_InitialValue");
                var owned = ReadBool(first, "IsOwned_InitialValue");
                var specVersion = NormalizeTpmVersion(ReadString(first, "SpecVersion"));

                bool? ready = null;
                // Ready stays null only when all three flags are unreadable. Otherwise it is true
                // only if both activated and enabled are true, so (true, null, true) gives false,
                // and the owned flag only decides whether ready is known.
                if (activated is not null || enabled is not null || owned is not null)
                {
                    ready = activated == true && enabled == true;
                }

                // spec: TPM vorhanden — present true; Feature-Status siehe ready
                return BuildTpm(true, ready, specVersion);
            }
        }
        catch (ManagementException ex) when (IsAccessDenied(ex))
        {
            // Access denial gets the same all-null TPM result as the other catches below.
            return BuildTpm(null, null, null);
        }
        catch (UnauthorizedAccessException)
        {
            return BuildTpm(null, null, null);
        }
        catch (ManagementException)
        {
            return BuildTpm(null, null, null);
        }
        catch
        {
            return BuildTpm(null, null, null);
        }
    }

    private static List<Dictionary<string, object?>> CollectBitLocker(CancellationToken ct)
    {
        // Rows are added one at a time and the catches below return whatever was added before a
        // failure, so the list can be partial or empty.
        var result = new List<Dictionary<string, object?>>();

        try
        {
            using var searcher = CreateSearcher(
                @"root\cimv2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus, ConversionStatus, EncryptionMethod, EncryptionPercentage FROM Win32_EncryptableVolume");
            using var rows = searcher.Get();

            foreach (var item in rows)
            {
                // A cancellation here is absorbed by the catch-all below, which keeps the volumes
                // read so far.
                ct.ThrowIfCancellationRequested();
                // Each row is disposed at the end of its own iteration.
                using var volume = (ManagementObject)item;
                var drive = ReadString(volume, "DriveLetter");
                // Volumes whose DriveLetter is missing or blank are left out of the list entirely.
                if (string.IsNullOrWhiteSpace(drive))
                {
                    continue;
                }

                // volume_id wie "C:" — abschließenden Backslash entfernen
                var volumeId = drive.TrimEnd('\\');
                // A bare letter gains a colon, so "C" becomes "C:", and "C:\" has already been
                // trimmed to "C:"; other strings pass through apart from losing trailing
                // backslashes.
                if (volumeId.Length == 1)
                {
                    volumeId += ":";
                }

                var protectionStatus = ReadUInt32(volume, "ProtectionStatus");
                var encryptionMethod = ReadUInt32(volume, "EncryptionMethod");
                var percentageValue = ReadUInt32(volume, "EncryptionPercentage");

                // Values above 100 are capped, so 150 becomes 100, and a missing value stays null
                // instead of becoming 0.
                var percentage = percentageValue is null
                    ? (int?)null
                    : (int)Math.Min(percentageValue.Value, 100u);

                // Each entry has exactly these four keys, with status and method names only, and
                // the query above requests no protector or key properties.
                result.Add(new Dictionary<string, object?>
                {
                    ["volume_id"] = volumeId,
                    ["protection_status"] = MapBitLockerProtectionStatus(protectionStatus),
                    ["encryption_method"] = MapBitLockerEncryptionMethod(encryptionMethod),
                    ["percentage_encrypted"] = percentage
                });
            }
        }
        catch (ManagementException)
        {
            // Empty list on failure
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch
        {
        }

        return result;
    }

    private static List<Dictionary<string, object?>> CollectAntivirus(CancellationToken ct)
    {
        var result = new List<Dictionary<string, object?>>();

        try
        {
            using var searcher = CreateSearcher(
                @"root\SecurityCenter2",
                "SELECT displayName, productState, timestamp FROM AntiVirusProduct");
            using var rows = searcher.Get();

            foreach (var item in rows)
            {
                ct.ThrowIfCancellationRequested();
                using var product = (ManagementObject)item;
                var displayName = ReadString(product, "displayName");
                // Products without a display name are dropped and do not count toward the fallback
                // check below.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                var productState = ReadUInt32(product, "productState");
                bool? enabled = null;
                bool? realtime = null;
                // A missing or unconvertible productState leaves both enabled and realtime null.
                if (productState is { } stateFlags)
                {
                    (enabled, realtime) = MapAntivirusProductState(stateFlags);
                }

                // The timestamp is read as a string and parsed as a general date, not as a CIM
                // datetime, and unparsable text gives null.
                var definitionsUpdated = ParseSecurityCenterTimestamp(ReadString(product, "timestamp"));

                result.Add(new Dictionary<string, object?>
                {
                    ["name"] = displayName,
                    ["enabled"] = enabled,
                    ["realtime_protection"] = realtime,
                    ["definitions_updated_at"] = definitionsUpdated
                });
            }
        }
        catch (ManagementException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch
        {
        }

        // Fallback: Defender root\Microsoft\Windows\Defender (nur wenn kein SecurityCenter2-Produkt)
        if (result.Count == 0)
        {
            // This runs whenever no named product was added, whether the query failed or returned
            // nothing; a failure after at least one row was added skips it.
            TryAddDefenderFallback(result, ct);
        }

        return result;
    }

    private static void TryAddDefenderFallback(List<Dictionary<string, object?>> list, CancellationToken ct)
    {
        try
        {
            using var searcher = CreateSearcher(
                @"root\Microsoft\Windows\Defender",
                "SELECT AMServiceEnabled, AntispywareEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated FROM MSFT_MpComputerStatus");
            using var rows = searcher.Get();
            foreach (var item in rows)
            {
                ct.ThrowIfCancellationRequested();
                using var status = (ManagementObject)item;
                // All four values are read independently, and each one is null when it is missing
                // or cannot be converted.
                var service = ReadBool(status, "AMServiceEnabled");
                var antispyware = ReadBool(status, "AntispywareEnabled");
                var realtime = ReadBool(status, "RealTimeProtectionEnabled");
                // Both DateTime values and CIM datetime strings are accepted here.
                var updated = ReadDateTimeOffset(status, "AntivirusSignatureLastUpdated");

                bool? enabled = null;
                // Enabled is true if either the service or the antispyware flag is true. With
                // (false, null) it is false, and it stays null only when both are unreadable.
                if (service is not null || antispyware is not null)
                {
                    enabled = service == true || antispyware == true;
                }

                // The name is a fixed string because the query selects no product name.
                list.Add(new Dictionary<string, object?>
                {
                    ["name"] = "Microsoft Defender Antivirus",
                    ["enabled"] = enabled,
                    ["realtime_protection"] = realtime,
                    ["definitions_updated_at"] = updated
                });
                // Only the first status row is used, so the fallback adds at most one entry.
                break;
            }
        }
        catch
        {
            // optional fallback — truthful empty list if Defender WMI unavailable
        }
    }

    private static Dictionary<string, object?> CollectFirewall()
    {
        try
        {
            // The three profiles are read independently, so one unreadable profile becomes null
            // without affecting the other two.
            var domain = ReadFirewallProfileEnabled(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile");
            // Values from the StandardProfile key are reported as private_profile.
            var privateProfile = ReadFirewallProfileEnabled(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");
            var publicProfile = ReadFirewallProfileEnabled(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile");

            return BuildFirewall(domain, privateProfile, publicProfile);
        }
        catch (UnauthorizedAccessException)
        {
            return BuildFirewall(null, null, null);
        }
        catch
        {
            return BuildFirewall(null, null, null);
        }
    }

    private static bool? ReadFirewallProfileEnabled(string subKey)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // A missing key gives null (unknown), not false.
            if (key is null)
            {
                return null;
            }

            var raw = key.GetValue("EnableFirewall");
            if (raw is null)
            {
                return null;
            }

            // Any nonzero EnableFirewall value means on, so 1 gives true and 0 gives false, while
            // unconvertible data falls into the catch and gives null.
            return Convert.ToInt32(raw, CultureInfo.InvariantCulture) != 0;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>TPM-Version: erster Eintrag der TCG-SpecVersion wie "2.0, 0.0, 1.59".</summary>
    private static string? NormalizeTpmVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Each part is trimmed and empty entries are dropped, so "2.0, 0.0, 1.59" gives "2.0" and
        // ", 1.2" gives "1.2".
        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Text made only of commas and spaces passes the blank check but leaves no parts, so it
        // gives null.
        return parts.Length > 0 ? parts[0] : null;
    }

    /// <summary>Parst den Security-Center-Zeitstempel und liefert ihn als UTC.</summary>
    private static DateTimeOffset? ParseSecurityCenterTimestamp(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Without AssumeUniversal, a timestamp lacking an offset is read as local time and then
        // shifted to UTC.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return null;
    }

    private static ManagementObjectSearcher CreateSearcher(string scope, string query)
    {
        var searcher = new ManagementObjectSearcher(scope, query);
        // This bounds each WMI operation on its own, separately from the linked token, so one
        // query may use its full timeout even when the overall budget has less time left.
        searcher.Options.Timeout = SectionTimeout;
        return searcher;
    }

    /// <summary>
    /// Both a plain access denial and a missing privilege count as access denied.
    /// </summary>
    private static bool IsAccessDenied(ManagementException ex) =>
        ex.ErrorCode == ManagementStatus.AccessDenied ||
        ex.ErrorCode == ManagementStatus.PrivilegeNotHeld;

    private static string? ReadString(ManagementBaseObject obj, string property)
    {
        try
        {
            // Reading a property the query did not select throws, and the catch turns that into
            // null, the same as a DBNull value.
            var raw = obj[property];
            if (raw is null || raw is DBNull)
            {
                return null;
            }

            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // A whitespace-only value is treated the same as a missing one, so callers only need
            // to check for null or blank.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static uint? ReadUInt32(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw is null || raw is DBNull)
            {
                return null;
            }

            // Values that do not fit UInt32, such as negative numbers, throw OverflowException and
            // come back as null.
            return Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    private static bool? ReadBool(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw is null || raw is DBNull)
            {
                return null;
            }

            // The text "True" and "False" converts as well, while other text throws
            // FormatException and becomes null.
            return Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Liest einen CIM-Datumswert als UTC; Jahre außerhalb 1602–9998 ergeben null.</summary>
    private static DateTimeOffset? ReadDateTimeOffset(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw is null || raw is DBNull)
            {
                return null;
            }

            // A DateTime from WMI is relabelled as UTC without shifting its clock value, unlike
            // the string path below, which converts local time to UTC.
            if (raw is DateTime cimTime)
            {
                if (cimTime.Year < 1602 || cimTime.Year > 9998)
                {
                    return null;
                }

                return new DateTimeOffset(DateTime.SpecifyKind(cimTime, DateTimeKind.Utc));
            }

            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // CIM datetime string is still "yyyyMMddHHmmss.ffffff±ZZZ"; DateTimeOffset.TryParse(InvariantCulture)
            // can mis-parse the compact CIM form, so convert via the proper CIM converter first.
            if (text.Length >= 14 && char.IsDigit(text[0]))
            {
                try
                {
                    // This conversion is tried only on strings of at least 14 characters that
                    // start with a digit, and any failure drops through to the general parse.
                    var dateTime = ManagementDateTimeConverter.ToDateTime(text);
                    if (dateTime.Year < 1602 || dateTime.Year > 9998)
                    {
                        return null;
                    }

                    // ToDateTime returns local time; it is shifted to UTC.
                    return new DateTimeOffset(dateTime.ToUniversalTime());
                }
                catch
                {
                    // fall through to DateTimeOffset.TryParse below
                }
            }

            // For text that is not in CIM form, AssumeUniversal reads a string without an offset
            // as UTC, whereas ParseSecurityCenterTimestamp reads the same kind of text as local
            // time.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return parsed.ToUniversalTime();
            }
        }
        catch
        {
        }

        // Every failure ends here as null, including unparsable text and a CIM year outside the
        // accepted range.
        return null;
    }
}
