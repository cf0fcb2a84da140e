using NorriNia.Contracts;
using NorriNia.Contracts.Inventory;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;
using Microsoft.Win32;
using System.Text.Json;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Builds an <c>inventory.software.snapshot</c> agent message from MSI uninstall registry entries.
///
/// Reads DisplayName / DisplayVersion / Publisher / InstallDate / InstallLocation and
/// UninstallString / QuietUninstallString from the three standard uninstall hives (HKLM 64-bit,
/// HKLM 32-bit, and HKLM\SOFTWARE\WOW6432Node\…), then turns each visible (non-system) entry into
/// the portable item shape with a deterministic <c>software_id</c>.
///
/// Not covered here:
///   - the AppX/MSIX appx provider (Microsoft Store / sideloaded app packages);
///   - per-user hives.
/// </summary>
public sealed class SoftwareInventoryCollector
{
    private readonly string _agentVersion;

    public SoftwareInventoryCollector(string? agentVersion = null)
    {
        // Blank or whitespace agentVersion falls back to the assembly version, then to "0.0.0"
        // when the assembly has none, so agent_version is never null on the wire.
        _agentVersion = !string.IsNullOrWhiteSpace(agentVersion)
            ? agentVersion!
            : typeof(SoftwareInventoryCollector).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Scans registry-Uninstall providers, builds one full payload, hashes it, then splits the items
    /// into 500-item chunks the caller sends in order. Every chunk carries the SAME
    /// <c>snapshot_id</c>, <c>content_hash</c>, <c>collected_at</c>, and <c>reason</c> — only
    /// <c>chunk.index</c> + the item list differ. <c>content_hash</c> covers the WHOLE logical item
    /// set (not per-chunk), so the server can re-run
    /// <see cref="InventoryHashCanonicalizer.ComputeSoftwareItemsHash"/> on a reassembled
    /// <c>[ .. all items .. ]</c> array and compare. <c>item_count</c> is the total item count
    /// across ALL chunks. An empty item list still yields exactly one chunk. The registry walk is
    /// synchronous; <paramref name="cancellationToken"/> is checked between uninstall entries and
    /// between chunks.
    /// </summary>
    public SoftwareInventoryCollectResult Collect(Guid deviceId, string reason, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Hives are walked in a fixed order and the first hive that yields a software_id keeps it,
        // so later duplicates are dropped before sorting.
        var items = EnumerateUninstallItems(cancellationToken);
        // Stable order keeps both content_hash and the chunk boundaries reproducible across runs.
        // Ordinal on software_id, then name.
        items.Sort(static (a, b) =>
        {
            // Ordinal comparison avoids culture-dependent ordering, which would change
            // content_hash between machines with different locales.
            var byId = string.CompareOrdinal(a.SoftwareId, b.SoftwareId);
            return byId != 0 ? byId : string.CompareOrdinal(a.Name, b.Name);
        });

        // From here on only the wire dictionaries are used; hash and chunks both come from this
        // one list, so they cannot disagree.
        var allItems = items.Select(ToWireItem).ToList();

        // Compute the hash from the serialized wire items.
        var whole = JsonSerializer.Serialize(allItems, AgentJson.Options);
        // The hash runs over the parsed JSON rather than the in-memory dictionaries, so naming
        // policy and null handling in AgentJson.Options are part of what is hashed.
        using var wholeDoc = JsonDocument.Parse(whole);
        var contentHash = InventoryHashCanonicalizer.ComputeSoftwareItemsHash(wholeDoc.RootElement);

        // A fresh snapshot_id on every call means two runs over identical software still differ in
        // snapshot_id while sharing content_hash.
        var snapshotId = Guid.NewGuid();
        // Taken once so every chunk of this snapshot carries the same collected_at.
        var collectedAt = DateTimeOffset.UtcNow;

        var chunks = BuildChunks(deviceId, snapshotId, collectedAt, reason, contentHash, allItems, cancellationToken);

        // Summary accompanying this snapshot:
        // `{ schema, schema_version, snapshot_id, content_hash, count, item_count, chunk_count, status }`.
        var summary = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["schema"] = InventoryV1Schemas.SoftwareInventory,
            ["schema_version"] = ContractVersions.SoftwareInventoryV1SchemaVersion,
            ["snapshot_id"] = snapshotId,
            ["content_hash"] = contentHash,
            ["count"] = items.Count,
            ["item_count"] = items.Count,
            ["chunk_count"] = chunks.Count,
            ["status"] = "ok"
        }, AgentJson.Options);

        // ItemCount is the total after duplicate removal, not the number of registry subkeys read.
        return new SoftwareInventoryCollectResult
        {
            Chunks = chunks,
            ContentHash = contentHash,
            SnapshotId = snapshotId,
            ItemCount = items.Count,
            Summary = summary
        };
    }

    /// <summary>
    /// Builds chunks directly from already-collected wire items, skipping the registry scan. The
    /// items are kept in the given order and serialized through <c>AgentJson.Options</c> before
    /// hashing, as on the registry path.
    /// </summary>
    public SoftwareInventoryCollectResult CollectFromWireItems(
        Guid deviceId,
        string reason,
        IReadOnlyList<Dictionary<string, object?>> items,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Copied into a List because BuildChunks slices with GetRange; the caller's order is kept
        // and not sorted, so the hash depends on that order.
        var allItems = items.ToList();

        // Items go through the same serializer options as the registry path, so a reassembled
        // array hashes the same way on the server.
        var wholeFlat = JsonSerializer.Serialize(allItems, AgentJson.Options);
        using var flatDoc = JsonDocument.Parse(wholeFlat);
        var contentHash = InventoryHashCanonicalizer.ComputeSoftwareItemsHash(flatDoc.RootElement);

        var snapshotId = Guid.NewGuid();
        var collectedAt = DateTimeOffset.UtcNow;

        var chunks = BuildChunks(deviceId, snapshotId, collectedAt, reason, contentHash, allItems, cancellationToken);

        // This summary has no "count" key, unlike the one built in Collect; only item_count is
        // present.
        var summary = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["schema"] = InventoryV1Schemas.SoftwareInventory,
            ["schema_version"] = ContractVersions.SoftwareInventoryV1SchemaVersion,
            ["snapshot_id"] = snapshotId,
            ["content_hash"] = contentHash,
            ["item_count"] = allItems.Count,
            ["chunk_count"] = chunks.Count,
            ["status"] = "ok"
        }, AgentJson.Options);

        return new SoftwareInventoryCollectResult
        {
            Chunks = chunks,
            ContentHash = contentHash,
            SnapshotId = snapshotId,
            ItemCount = allItems.Count,
            Summary = summary
        };
    }

    private List<SoftwareItem> EnumerateUninstallItems(CancellationToken cancellationToken)
    {
        var items = new List<SoftwareItem>();
        // Ordinal set of software_id values shared by all three hive walks; it makes software_id
        // unique across the whole snapshot.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Machine-wide providers:
        //   - HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall  (Registry64 and Registry32)
        //   - HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall (Registry64)
        // On 32-bit Windows the 64-bit view is the 32-bit one, so its entries are x86 and the
        // second walk repeats them.
        EnumerateHive(
            RegistryHive.LocalMachine,
            RegistryView.Registry64,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            Environment.Is64BitOperatingSystem ? "x64" : "x86",
            items,
            seen,
            cancellationToken);

        // The 32-bit view of the same path is redirected to WOW6432Node on 64-bit Windows, so it
        // usually repeats the third walk; the seen set drops the repeats.
        EnumerateHive(
            RegistryHive.LocalMachine,
            RegistryView.Registry32,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            "x86",
            items,
            seen,
            cancellationToken);

        // Tagged x86 like the 32-bit view, so an entry found both here and there gets the same
        // software_id and is kept once.
        EnumerateHive(
            RegistryHive.LocalMachine,
            RegistryView.Registry64,
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            "x86",
            items,
            seen,
            cancellationToken);

        return items;
    }

    /// <summary>
    /// Adds to items and seen in place. Any failure on one subkey skips only that entry, and any
    /// failure opening the hive skips the whole hive.
    /// </summary>
    private static void EnumerateHive(
        RegistryHive hive,
        RegistryView view,
        string subKeyPath,
        string architecture,
        List<SoftwareItem> items,
        HashSet<string> seen,
        CancellationToken cancellationToken)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(subKeyPath);
            // A missing uninstall key, for example on a 32-bit OS view, is treated as an empty
            // hive.
            if (uninstallKey is null)
            {
                return;
            }

            // Subkey names are read once up front; keys added or removed during the walk are not
            // picked up.
            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    using var entry = uninstallKey.OpenSubKey(subKeyName);
                    // OpenSubKey returns null when the key vanished after GetSubKeyNames.
                    if (entry is null)
                    {
                        continue;
                    }

                    var displayName = entry.GetValue("DisplayName") as string;
                    // Entries without a visible name are not listed in Add/Remove Programs and
                    // have no name to report.
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }

                    // SYSTEM-component entries appear in the registry but not in Add/Remove
                    // Programs. Skip them so the snapshot matches what Add/Remove Programs reports.
                    if (entry.GetValue("SystemComponent") is int systemComponent && systemComponent == 1)
                    {
                        continue;
                    }

                    var displayVersion = entry.GetValue("DisplayVersion") as string;
                    var publisher = entry.GetValue("Publisher") as string;
                    var installLocation = entry.GetValue("InstallLocation") as string;
                    // Raw object is passed because InstallDate may be stored as a non-string
                    // registry type; non-strings become null.
                    var installDate = NormalizeInstallDate(entry.GetValue("InstallDate"));

                    var uninstallString = entry.GetValue("UninstallString") as string;
                    var quietUninstallString = entry.GetValue("QuietUninstallString") as string;
                    // True when either uninstall command is present and non-blank; the command
                    // text itself is not sent.
                    var uninstallCapable = !string.IsNullOrWhiteSpace(uninstallString)
                                           || !string.IsNullOrWhiteSpace(quietUninstallString);

                    // ProductCode: the uninstall key is named by either a GUID product code or an
                    // arbitrary key. Only a GUID-named key is treated as an MSI product code;
                    // otherwise the installer type is exe.
                    string? productCode = null;
                    var installerType = "exe";
                    // Example: a key named "{12345678-1234-1234-1234-123456789ABC}" becomes
                    // product_code with installer_type "msi".
                    if (LooksLikeGuid(subKeyName))
                    {
                        productCode = subKeyName;
                        installerType = "msi";
                    }

                    // The identity covers name, version, publisher, architecture and product code,
                    // so the same product in two versions yields two items.
                    var softwareId = InventoryHashCanonicalizer.ComputeSoftwareId(
                        displayName, displayVersion, publisher, architecture, productCode);
                    // HashSet.Add returns false for an id already taken, and the first hive to
                    // claim it wins.
                    if (!seen.Add(softwareId))
                    {
                        // Same identity reappeared under a second provider/registry view (e.g. a
                        // 32-bit MSI under both Microsoft\...\Uninstall and WOW6432Node\...\Uninstall):
                        // the wire contract demands unique software_id per emitted item.
                        continue;
                    }

                    items.Add(new SoftwareItem
                    {
                        SoftwareId = softwareId,
                        Name = displayName!.Trim(),
                        Version = NullIfWhiteSpace(displayVersion),
                        Publisher = NullIfWhiteSpace(publisher),
                        InstallDate = installDate,
                        Architecture = architecture,
                        Scope = "machine",
                        InstallerType = installerType,
                        ProductCode = productCode,
                        InstallLocation = NullIfWhiteSpace(installLocation),
                        UninstallCapable = uninstallCapable
                    });
                }
                catch
                {
                    // One unreadable subkey must never abort the whole enumeration; skip it.
                }
            }
        }
        catch
        {
            // The hive may be unavailable in this process context. Skip; the other hives still
            // produce a snapshot.
        }
    }

    private List<JsonElement> BuildChunks(
        Guid deviceId,
        Guid snapshotId,
        DateTimeOffset collectedAt,
        string reason,
        string contentHash,
        List<Dictionary<string, object?>> items,
        CancellationToken cancellationToken)
    {
        // With 1,201 items: chunkCount = (1201 + 499) / 500 = 3, holding 500, 500 and 201 items.
        var maxPerChunk = InventorySoftwareChunkLimits.MaxItemsPerChunk;
        var chunkCount = items.Count == 0
            ? 1
            : (items.Count + maxPerChunk - 1) / maxPerChunk;

        var chunks = new List<JsonElement>(chunkCount);
        // chunk.index is 1-based and runs up to chunk.count.
        for (var i = 1; i <= chunkCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The last chunk's count is the remainder; for example start 1000 with 1,201 items
            // gives count 201.
            var start = (i - 1) * maxPerChunk;
            var count = Math.Min(maxPerChunk, items.Count - start);
            // An empty item list still produces exactly one empty-items chunk.
            var slice = items.Count == 0
                ? new List<Dictionary<string, object?>>()
                : items.GetRange(start, count);

            // Every chunk carries the SAME snapshot-level fields — the server uses
            // snapshot_id + device_id + content_hash + chunk.count to reassemble and
            // content-hash-validate the whole snapshot. Reason / collected_at / agent_version
            // are also identical across the chunks of one snapshot.
            var payload = new Dictionary<string, object?>
            {
                ["schema"] = InventoryV1Schemas.SoftwareInventory,
                ["schema_version"] = ContractVersions.SoftwareInventoryV1SchemaVersion,
                ["snapshot_id"] = snapshotId,
                ["device_id"] = deviceId,
                ["collected_at"] = collectedAt,
                ["reason"] = reason,
                ["agent_version"] = _agentVersion,
                ["content_hash"] = contentHash,
                ["chunk"] = new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["count"] = chunkCount
                },
                ["items"] = slice
            };

            // Each chunk is serialized on its own, so chunks share no mutable state with the items
            // list afterwards.
            chunks.Add(JsonSerializer.SerializeToElement(payload, AgentJson.Options));
        }

        return chunks;
    }

    /// <summary>
    /// package_family_name is always null here because only registry entries are collected; the key
    /// is still emitted to keep the item shape fixed.
    /// </summary>
    private static Dictionary<string, object?> ToWireItem(SoftwareItem item) =>
        new()
        {
            ["software_id"] = item.SoftwareId,
            ["name"] = item.Name,
            ["version"] = item.Version,
            ["publisher"] = item.Publisher,
            ["install_date"] = item.InstallDate,
            ["architecture"] = item.Architecture,
            ["scope"] = item.Scope,
            ["installer_type"] = item.InstallerType,
            ["product_code"] = item.ProductCode,
            ["package_family_name"] = null,
            ["install_location"] = item.InstallLocation,
            ["uninstall_capable"] = item.UninstallCapable
        };

    /// <summary>
    /// InstallDate on MSI registry entries is an <c>yyyyMMdd</c> 8-digit string (or absent).
    /// The wire is YYYY-MM-DD — normalize the ARP form here so the portable contract holds and
    /// reader code does not have to special-case it. Anything that doesn't look like an 8-digit
    /// date passes through trimmed (a non-date string or an already-formatted value).
    /// </summary>
    private static string? NormalizeInstallDate(object? raw)
    {
        // Non-string values, for example a DWORD InstallDate, are dropped rather than formatted.
        if (raw is not string text || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // Example: "20240315" becomes "2024-03-15". Eight digits are reformatted without checking
        // they form a real calendar date.
        if (trimmed.Length == 8 && trimmed.All(char.IsDigit))
        {
            return $"{trimmed[..4]}-{trimmed[4..6]}-{trimmed[6..8]}";
        }

        return trimmed;
    }

    private static bool LooksLikeGuid(string value)
    {
        // A 38-char value must be the brace-wrapped form {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX};
        // any other length is accepted if it parses as a GUID once braces are trimmed.
        if (value.Length != 38)
        {
            // With braces trimmed, a bare 32-hex or hyphenated GUID key also counts as an MSI
            // product code.
            return Guid.TryParse(value.Trim('{', '}'), out _);
        }

        // At exactly 38 characters a brace on both ends is required, so a 38-char value with
        // mismatched braces is rejected.
        return value[0] == '{' && value[^1] == '}' && Guid.TryParse(value.Trim('{', '}'), out _);
    }

    /// <summary>
    /// Trims kept values so stray registry whitespace does not reach the wire.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Collected item shape: the wire item fields plus the install-location and uninstall hints
    /// read from the registry.
    /// </summary>
    private sealed class SoftwareItem
    {
        public required string SoftwareId { get; init; }

        public required string Name { get; init; }

        public string? Version { get; init; }

        public string? Publisher { get; init; }

        public string? InstallDate { get; init; }

        public required string Architecture { get; init; }

        public required string Scope { get; init; }

        public required string InstallerType { get; init; }

        public string? ProductCode { get; init; }

        public string? InstallLocation { get; init; }

        public required bool UninstallCapable { get; init; }
    }
}
