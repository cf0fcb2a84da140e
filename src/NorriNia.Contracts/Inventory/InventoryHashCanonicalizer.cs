/*
 * Produces deterministic SHA-256 hashes of inventory JSON, so equal content hashes equally
 * whatever its key order or whitespace. Each public Compute method writes a canonical, unindented
 * UTF-8 form into a memory stream, hashes those bytes and formats the digest with FormatSha256.
 * Object keys are sorted ordinally at every depth and array order is kept. Only ComputeContentHash
 * drops the ephemeral keys, and only at the top level. ComputeSoftwareId instead hashes a fixed
 * five-key object built from normalized fields.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorriNia.Contracts.Inventory;

/// <summary>
/// Canonical JSON + content_hash for device inventory.
/// Excludes ephemeral envelope/snapshot fields; sorts keys deeply; arrays keep order.
/// </summary>
public static class InventoryHashCanonicalizer
{
    /// <summary>
    /// Removed only from the top-level object given to ComputeContentHash. Nested objects with
    /// these names are hashed normally, and the other Compute methods keep these keys everywhere.
    /// </summary>
    private static readonly HashSet<string> ExcludedRootKeys = new(StringComparer.Ordinal)
    {
        "content_hash",
        "section_hashes",
        "snapshot_id",
        "collected_at",
        "reason",
    };

    /// <summary>
    /// A 32-byte digest becomes "sha256:" followed by 64 lowercase hex digits.
    /// </summary>
    public static string FormatSha256(ReadOnlySpan<byte> hash) =>
        "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();

    public static string ComputeContentHash(JsonElement root)
    {
        // Arrays, strings and other kinds are rejected because excluding root keys only applies to
        // an object.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("Root must be a JSON object.", nameof(root));
        }

        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it flushes into the stream before ToArray
        // reads the bytes; reading inside the block could hash an incomplete buffer.
        using (Utf8JsonWriter w = new(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteCanonicalObject(w, root, excludeRootEphemeral: true);
        }

        return FormatSha256(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Accepts any JSON kind and excludes no keys, so a section hash covers every field inside the
    /// section.
    /// </summary>
    public static string ComputeSectionHash(JsonElement section)
    {
        using var stream = new MemoryStream();
        using (Utf8JsonWriter w = new(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteCanonicalValue(w, section);
        }

        return FormatSha256(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Works like section hashing but requires an array, and element order stays significant:
    /// swapping two items changes the hash.
    /// </summary>
    public static string ComputeSoftwareItemsHash(JsonElement itemsArray)
    {
        if (itemsArray.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException("Items must be a JSON array.", nameof(itemsArray));
        }

        using var stream = new MemoryStream();
        using (Utf8JsonWriter w = new(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteCanonicalValue(w, itemsArray);
        }

        return FormatSha256(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// After Normalize, " Foo " and "FOO" both become "foo", and blank or whitespace-only values
    /// become JSON null, so such inputs produce the same id.
    /// </summary>
    public static string ComputeSoftwareId(
        string? name,
        string? version,
        string? publisher,
        string? architecture,
        string? productCode)
    {
        var inner = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["architecture"] = Normalize(architecture),
            ["name"] = Normalize(name),
            ["product_code"] = Normalize(productCode),
            ["publisher"] = Normalize(publisher),
            ["version"] = Normalize(version),
        };

        using var stream = new MemoryStream();
        using (Utf8JsonWriter w = new(stream, new JsonWriterOptions { Indented = false }))
        {
            w.WriteStartObject();
            // The ordinal sort fixes the key order as architecture, name, product_code, publisher,
            // version, whatever order the dictionary enumerates in.
            foreach (var key in inner.Keys.OrderBy(static k => k, StringComparer.Ordinal))
            {
                w.WritePropertyName(key);
                var val = inner[key];
                if (val is null)
                {
                    w.WriteNullValue();
                }
                else
                {
                    w.WriteStringValue(val);
                }
            }

            w.WriteEndObject();
        }

        return FormatSha256(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Null, empty or whitespace-only input maps to null; any other value is trimmed and lowercased
    /// using invariant culture rules.
    /// </summary>
    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().ToLowerInvariant();
    }

    private static void WriteCanonicalObject(Utf8JsonWriter writer, JsonElement obj, bool excludeRootEphemeral)
    {
        writer.WriteStartObject();
        // Properties are collected first so they can be sorted before writing, which makes inputs
        // ordered "b","a" and "a","b" serialize identically.
        var props = new List<JsonProperty>();
        foreach (var p in obj.EnumerateObject())
        {
            if (excludeRootEphemeral && ExcludedRootKeys.Contains(p.Name))
            {
                continue;
            }

            props.Add(p);
        }

        // Ordinal comparison orders by UTF-16 code unit, so uppercase keys sort before lowercase
        // ones ("Z" before "a").
        props.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));

        foreach (var p in props)
        {
            writer.WritePropertyName(p.Name);
            WriteCanonicalValue(writer, p.Value);
        }

        writer.WriteEndObject();
    }

    private static void WriteCanonicalValue(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Nested objects never get the root-key exclusion.
                WriteCanonicalObject(writer, value, excludeRootEphemeral: false);
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteCanonicalValue(writer, item);
                }

                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;
            // Numbers are re-emitted rather than copied. Values that fit Int64 go through the
            // integer writer and others through double; only numbers that fit neither are written
            // from their raw text.
            case JsonValueKind.Number:
                if (value.TryGetInt64(out var i64))
                {
                    writer.WriteNumberValue(i64);
                }
                else if (value.TryGetDouble(out var d))
                {
                    writer.WriteNumberValue(d);
                }
                else
                {
                    writer.WriteRawValue(value.GetRawText(), skipInputValidation: true);
                }

                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
            // Undefined and any unexpected kind are hashed as null.
            case JsonValueKind.Undefined:
            default:
                writer.WriteNullValue();
                break;
        }
    }
}
