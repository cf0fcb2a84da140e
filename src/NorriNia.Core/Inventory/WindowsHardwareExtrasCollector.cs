/*
 * Reads BIOS, baseboard, GPU, display and physical disk details from WMI and returns them as
 * string-keyed dictionaries, or lists of them, ready for ingest. Each public collector runs its
 * own query through CreateSearcher, which applies the shared 30-second timeout, and reads
 * properties through small tolerant readers that turn missing, DBNull or unconvertible values into
 * null. Every query sits inside a catch-all, so errors and cancellation exceptions do not escape:
 * callers get null, an empty list, or whatever rows were gathered before the failure. Displays and
 * disks each try a primary source first and use a second source as a fallback or enrichment. The
 * class keeps no mutable state, so collectors can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;
using System.Threading;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Hardware inventory.
/// Collects BIOS, baseboard, GPU, display, and physical disk metadata.
/// Windows failures return empty data.
/// </summary>
internal static class WindowsHardwareExtrasCollector
{
    /// <summary>
    /// Applied to every searcher as the WMI query timeout, so one slow class cannot stall its
    /// section for longer than this; a timeout surfaces as an exception that the calling collector
    /// swallows.
    /// </summary>
    private static readonly TimeSpan SectionTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Uses only the first Win32_BIOS row; the method returns from inside the loop, so any further
    /// rows are never read.
    /// </summary>
    public static Dictionary<string, object?>? CollectBios(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var map = new Dictionary<string, object?>();

                    TryAdd(map, "vendor", ReadString(mo, "Manufacturer"));
                    TryAdd(map, "version", ReadString(mo, "SMBIOSBIOSVersion"));

                    // The date comes back already normalized to yyyy-MM-dd or null, so it is set
                    // directly instead of going through TryAdd.
                    var releaseDate = ReadDmtfDateOnly(mo, "ReleaseDate");
                    if (releaseDate != null)
                        map["release_date"] = releaseDate;

                    // A row with none of the three fields yields null rather than an empty map, so
                    // callers see absent BIOS data instead of an empty object.
                    return map.Count == 0 ? null : map;
                }
            }
        }
        catch
        {
            /* Vendor quirks return empty — never fail the ingest */
        }

        // Reached when the query returns no rows or when any exception, including cancellation,
        // was caught above.
        return null;
    }

    /// <summary>
    /// Like CollectBios it reads only the first row, but every field first passes through
    /// SanitizePlaceholder, so vendor filler text such as "Default string" is dropped instead of
    /// stored.
    /// </summary>
    public static Dictionary<string, object?>? CollectBaseboard(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                "SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var map = new Dictionary<string, object?>();

                    TryAdd(map, "manufacturer", SanitizePlaceholder(ReadString(mo, "Manufacturer")));
                    TryAdd(map, "product", SanitizePlaceholder(ReadString(mo, "Product")));
                    TryAdd(map, "serial_number", SanitizePlaceholder(ReadString(mo, "SerialNumber")));

                    return map.Count == 0 ? null : map;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static List<Dictionary<string, object?>> CollectGpus(CancellationToken ct)
    {
        // Created outside the try so that controllers already added survive an exception thrown by
        // a later row.
        var list = new List<Dictionary<string, object?>>();
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                "SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var name = ReadString(mo, "Name");
                    // Controllers without a name are skipped entirely, because the name is the
                    // only field that identifies the entry.
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    // Unlike the TryAdd-based maps, all three keys are always present here;
                    // driver_version and adapter_ram_bytes may hold null.
                    var map = new Dictionary<string, object?>
                    {
                        ["name"] = name,
                        ["driver_version"] = ReadString(mo, "DriverVersion"),
                        ["adapter_ram_bytes"] = ReadAdapterRamBytes(mo)
                    };
                    list.Add(map);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// EDID monitors from <c>root\wmi\WmiMonitorID</c>; fallback to <c>Win32_DesktopMonitor</c> when empty.
    /// </summary>
    public static List<Dictionary<string, object?>> CollectDisplays(CancellationToken ct)
    {
        // Entries collected before an exception stay in the list and still decide the fallback
        // choice below.
        var list = new List<Dictionary<string, object?>>();
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                @"root\wmi",
                "SELECT InstanceName, ManufacturerName, UserFriendlyName, SerialNumberID FROM WmiMonitorID");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    // WmiMonitorID stores these fields as numeric code arrays rather than strings,
                    // so each one is decoded before use.
                    var name = DecodeUshortArray(mo["UserFriendlyName"]);
                    var manufacturer = DecodeUshortArray(mo["ManufacturerName"]);
                    var serial = DecodeUshortArray(mo["SerialNumberID"]);

                    // A monitor with no readable name, manufacturer or serial adds nothing, so it
                    // is left out.
                    if (string.IsNullOrWhiteSpace(name)
                        && string.IsNullOrWhiteSpace(manufacturer)
                        && string.IsNullOrWhiteSpace(serial))
                        continue;

                    var map = new Dictionary<string, object?>();
                    TryAdd(map, "name", name);
                    TryAdd(map, "manufacturer", manufacturer);
                    TryAdd(map, "serial_number", serial);

                    list.Add(map);
                }
            }
        }
        catch
        {
        }

        // With no EDID entries, Win32_DesktopMonitor supplies whole entries; otherwise it only
        // adds pixel sizes to the EDID entries. Example: two EDID monitors found means enrichment
        // runs and no desktop-monitor entries are appended.
        if (list.Count == 0)
            TryCollectDesktopMonitors(list, ct);
        else
            TryEnrichDisplayPixels(list, ct);

        return list;
    }

    /// <summary>
    /// Prefer <c>root\Microsoft\Windows\Storage\MSFT_PhysicalDisk</c>; fall back to <c>Win32_DiskDrive</c>.
    /// </summary>
    public static List<Dictionary<string, object?>> CollectPhysicalDisks(CancellationToken ct)
    {
        // The fallback runs only when the MSFT query produced zero disks, which includes the case
        // where that query threw, because the failure is swallowed and an empty list comes back.
        var disks = CollectMsftPhysicalDisks(ct);
        if (disks.Count > 0)
            return disks;

        return CollectWin32DiskDrives(ct);
    }

    /// <summary>
    /// Only 3, 4 and 5 are recognized; null and any other code give "unknown".
    /// </summary>
    internal static string MapMsftMediaType(ushort? mediaType)
    {
        return mediaType switch
        {
            3 => "hdd",
            4 => "ssd",
            5 => "ssd",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Codes 1 through 19 each map to one name; null or any code outside that range gives
    /// "unknown".
    /// </summary>
    internal static string MapMsftBusType(ushort? busType)
    {
        return busType switch
        {
            1 => "scsi",
            2 => "atapi",
            3 => "ata",
            4 => "ieee1394",
            5 => "ssa",
            6 => "fibre",
            7 => "usb",
            8 => "raid",
            9 => "iscsi",
            10 => "sas",
            11 => "sata",
            12 => "sd",
            13 => "mmc",
            14 => "virtual",
            15 => "file_backed_virtual",
            16 => "spaces",
            17 => "nvme",
            18 => "scm",
            19 => "ufs",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Only 0, 1 and 2 produce a specific status; null and every other code fall to "unknown".
    /// </summary>
    internal static string MapMsftHealthStatus(ushort? health)
    {
        return health switch
        {
            0 => "healthy",
            1 => "warning",
            2 => "unhealthy",
            5 => "unknown",
            _ => "unknown"
        };
    }

    /// <summary>Maps Win32 MediaType/Model heuristics to media type values.</summary>
    internal static string MapWin32MediaType(string? mediaType, string? model)
    {
        // The media-type text is checked first and the model name second. Example: mediaType
        // "Fixed hard disk media" with model "XYZ NVMe 1TB" returns "ssd", while the same media
        // type with model "XYZ 2TB" returns "hdd".
        if (!string.IsNullOrWhiteSpace(mediaType))
        {
            if (mediaType.Contains("Solid State", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase))
                return "ssd";
            if (mediaType.Contains("Fixed hard disk", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(model)
                    && (model.Contains("SSD", StringComparison.OrdinalIgnoreCase)
                        || model.Contains("NVMe", StringComparison.OrdinalIgnoreCase)))
                    return "ssd";

                return "hdd";
            }
        }

        // Reached when mediaType is blank or matches neither pattern; the model's SSD/NVMe markers
        // are then the only evidence, and without them the result is "unknown".
        if (!string.IsNullOrWhiteSpace(model)
            && (model.Contains("SSD", StringComparison.OrdinalIgnoreCase)
                || model.Contains("NVMe", StringComparison.OrdinalIgnoreCase)))
            return "ssd";

        return "unknown";
    }

    private static List<Dictionary<string, object?>> CollectMsftPhysicalDisks(CancellationToken ct)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                @"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, SerialNumber, BusType, MediaType, Size, HealthStatus FROM MSFT_PhysicalDisk");
            using var results = searcher.Get();
            // Counts only rows that were fully processed, so it serves as a positional id when
            // DeviceId is missing.
            var index = 0;
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var deviceId = ReadString(mo, "DeviceId") ?? index.ToString(CultureInfo.InvariantCulture);
                    var friendlyName = ReadString(mo, "FriendlyName");
                    var serial = SanitizePlaceholder(ReadString(mo, "SerialNumber"));
                    var busType = MapMsftBusType(ReadUInt16(mo, "BusType"));
                    var mediaType = MapMsftMediaType(ReadUInt16(mo, "MediaType"));
                    var sizeBytes = ReadUInt64AsLong(mo, "Size");
                    var health = MapMsftHealthStatus(ReadUInt16(mo, "HealthStatus"));

                    // disk_id joins the prefix and the id as text. Example: DeviceId "1" gives
                    // "disk1"; a missing DeviceId on the first row gives "disk0". Unlike the
                    // TryAdd-based maps, every key is present even when its value is null.
                    var map = new Dictionary<string, object?>
                    {
                        ["disk_id"] = "disk" + deviceId,
                        ["model"] = friendlyName,
                        ["serial_number"] = serial,
                        ["bus_type"] = busType,
                        ["media_type"] = mediaType,
                        ["size_bytes"] = sizeBytes,
                        ["health_status"] = health
                    };
                    list.Add(map);
                    index++;
                }
            }
        }
        catch
        {
        }

        return list;
    }

    private static List<Dictionary<string, object?>> CollectWin32DiskDrives(CancellationToken ct)
    {
        var list = new List<Dictionary<string, object?>>();
        try
        {
            ct.ThrowIfCancellationRequested();
            using var searcher = CreateSearcher(
                "SELECT Index, Model, SerialNumber, InterfaceType, MediaType, Size, Status FROM Win32_DiskDrive");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    // When Index is unreadable, the current list count stands in, giving the same
                    // "diskN" form as the MSFT path.
                    var index = ReadUInt32(mo, "Index") ?? (uint)list.Count;
                    var model = ReadString(mo, "Model");
                    var serial = SanitizePlaceholder(ReadString(mo, "SerialNumber"));
                    var iface = ReadString(mo, "InterfaceType");
                    // InterfaceType is passed through rather than mapped. Example: " SCSI "
                    // becomes "scsi", and a blank value becomes "unknown".
                    var busType = string.IsNullOrWhiteSpace(iface)
                        ? "unknown"
                        : iface.Trim().ToLowerInvariant();
                    var mediaType = MapWin32MediaType(ReadString(mo, "MediaType"), model);
                    var sizeBytes = ReadUInt64AsLong(mo, "Size");
                    var status = ReadString(mo, "Status");
                    // This path can only report "healthy" (Status equals "OK", ignoring case) or
                    // "unknown"; it never produces warning or unhealthy.
                    var health = string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase)
                        ? "healthy"
                        : "unknown";

                    var map = new Dictionary<string, object?>
                    {
                        ["disk_id"] = "disk" + index.ToString(CultureInfo.InvariantCulture),
                        ["model"] = model,
                        ["serial_number"] = serial,
                        ["bus_type"] = busType,
                        ["media_type"] = mediaType,
                        ["size_bytes"] = sizeBytes,
                        ["health_status"] = health
                    };
                    list.Add(map);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Appends entries in place to the caller's list. Only non-blank names and manufacturers and
    /// positive dimensions are added, so a map may hold any subset of the four keys.
    /// </summary>
    private static void TryCollectDesktopMonitors(List<Dictionary<string, object?>> list, CancellationToken ct)
    {
        try
        {
            using var searcher = CreateSearcher(
                "SELECT Name, MonitorManufacturer, ScreenWidth, ScreenHeight FROM Win32_DesktopMonitor");
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var map = new Dictionary<string, object?>();
                    TryAdd(map, "name", ReadString(mo, "Name"));
                    TryAdd(map, "manufacturer", ReadString(mo, "MonitorManufacturer"));

                    var width = ReadUInt32(mo, "ScreenWidth");
                    var height = ReadUInt32(mo, "ScreenHeight");
                    // Null or zero dimensions are left out instead of being stored as 0.
                    if (width is > 0)
                        map["width_px"] = (int)width.Value;
                    if (height is > 0)
                        map["height_px"] = (int)height.Value;

                    if (map.Count > 0)
                        list.Add(map);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads desktop-monitor sizes and copies them onto the EDID entries by position, because the
    /// two WMI classes share no key here.
    /// </summary>
    private static void TryEnrichDisplayPixels(List<Dictionary<string, object?>> list, CancellationToken ct)
    {
        try
        {
            using var searcher = CreateSearcher(
                "SELECT ScreenWidth, ScreenHeight FROM Win32_DesktopMonitor");
            using var results = searcher.Get();
            var pixels = new List<(int? Width, int? Height)>();
            foreach (ManagementObject mo in results)
            {
                ct.ThrowIfCancellationRequested();
                using (mo)
                {
                    var width = ReadUInt32(mo, "ScreenWidth");
                    var height = ReadUInt32(mo, "ScreenHeight");
                    // A tuple is added for every row, even one with no usable size, so the
                    // positions stay aligned with the order of Win32_DesktopMonitor rows.
                    pixels.Add((
                        width is > 0 ? (int)width.Value : null,
                        height is > 0 ? (int)height.Value : null));
                }
            }

            // Pairs by index up to the shorter list. Example: three EDID monitors and two size
            // rows means only the first two entries get width_px/height_px; a null width or height
            // leaves that key unset.
            for (var i = 0; i < list.Count && i < pixels.Count; i++)
            {
                if (pixels[i].Width is { } w)
                    list[i]["width_px"] = w;
                if (pixels[i].Height is { } h)
                    list[i]["height_px"] = h;
            }
        }
        catch
        {
        }
    }

    private static long? ReadAdapterRamBytes(ManagementBaseObject obj)
    {
        try
        {
            var raw = obj["AdapterRAM"];
            if (raw == null || raw is DBNull)
                return null;

            var value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            // Zero or negative values count as unknown, and a value that cannot be converted to
            // long is caught below, so the result is either a positive byte count or null.
            return value > 0 ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a DMTF or parsable date as yyyy-MM-dd.
    /// DMTF values with a year before 1602 or after 9998 (WMI epoch sentinels and absurd years) are dropped.
    /// </summary>
    private static string? ReadDmtfDateOnly(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw == null || raw is DBNull)
                return null;

            // Strings shorter than eight characters are rejected because they cannot hold a full
            // yyyy-MM-dd style date.
            var dmtf = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(dmtf) || dmtf.Length < 8)
                return null;

            // Only strings that start with a digit and have at least 14 characters go to the DMTF
            // converter; if that conversion throws, the generic parse below still gets a try.
            if (dmtf.Length >= 14 && char.IsDigit(dmtf[0]))
            {
                try
                {
                    var dt = ManagementDateTimeConverter.ToDateTime(dmtf);
                    if (dt.Year is < 1602 or > 9998)
                        return null;
                    return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    /* fall through */
                }
            }

            // Second attempt for non-DMTF text, parsed with the invariant culture. Example:
            // "2021-03-15" returns "2021-03-15".
            if (DateTime.TryParse(
                    dmtf,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var parsed))
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Scans numeric code arrays as text, keeping only codes 1 to 127 and stopping at the first 0.
    /// Example: [65, 66, 200, 0, 67] yields "AB". A result that is blank after trimming becomes
    /// null.
    /// </summary>
    private static string? DecodeUshortArray(object? raw)
    {
        try
        {
            if (raw == null || raw is DBNull)
                return null;

            if (raw is ushort[] ushortArr)
            {
                var sb = new StringBuilder(ushortArr.Length);
                foreach (var ch in ushortArr)
                {
                    if (ch == 0)
                        break;
                    if (ch > 0 && ch < 128)
                        sb.Append((char)ch);
                }

                var text = sb.ToString().Trim();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            // The same scan for signed arrays; negative codes are skipped by the range check.
            if (raw is short[] shortArr)
            {
                var sb = new StringBuilder(shortArr.Length);
                foreach (var ch in shortArr)
                {
                    if (ch == 0)
                        break;
                    if (ch > 0 && ch < 128)
                        sb.Append((char)ch);
                }

                var text = sb.ToString().Trim();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            // Any other shape is converted with Convert.ToString; an array that is neither
            // ushort[] nor short[] therefore comes back as its type name rather than its contents.
            var fallback = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static ManagementObjectSearcher CreateSearcher(string query)
    {
        // Queries without an explicit scope run in root\cimv2; the display and disk queries pass
        // their own namespaces.
        return CreateSearcher(@"root\cimv2", query);
    }

    private static ManagementObjectSearcher CreateSearcher(string scope, string query)
    {
        var searcher = new ManagementObjectSearcher(scope, query);
        searcher.Options.Timeout = SectionTimeout;
        return searcher;
    }

    private static string? ReadString(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw == null || raw is DBNull)
                return null;
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // Blank text becomes null and other text is trimmed, so callers never see
            // whitespace-only values.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static ushort? ReadUInt16(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw == null || raw is DBNull)
                return null;
            // Values that do not fit in 16 bits make Convert throw, and the catch turns that into
            // null.
            return Convert.ToUInt16(raw, CultureInfo.InvariantCulture);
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
            if (raw == null || raw is DBNull)
                return null;
            return Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    private static long? ReadUInt64AsLong(ManagementBaseObject obj, string property)
    {
        try
        {
            var raw = obj[property];
            if (raw == null || raw is DBNull)
                return null;
            var value = Convert.ToUInt64(raw, CultureInfo.InvariantCulture);
            // Sizes above long.MaxValue are clamped instead of wrapping. Example:
            // 18446744073709551615 becomes 9223372036854775807.
            return value > long.MaxValue ? long.MaxValue : (long)value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims the value and returns null for blank input or for any of the listed filler strings,
    /// compared ignoring case, so they never reach the map as if they were real data.
    /// </summary>
    private static string? SanitizePlaceholder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        if (value.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Default string", StringComparison.OrdinalIgnoreCase)
            || value.Equals("None", StringComparison.OrdinalIgnoreCase)
            || value.Equals("System Serial Number", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Base Board Serial Number", StringComparison.OrdinalIgnoreCase))
            return null;

        return value;
    }

    /// <summary>
    /// Blank values leave the key absent instead of storing null; the value is stored as given,
    /// without trimming.
    /// </summary>
    private static void TryAdd(Dictionary<string, object?> target, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            target[key] = value;
    }
}
