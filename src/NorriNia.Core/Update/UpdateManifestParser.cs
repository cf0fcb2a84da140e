using System.Text.Json;

namespace NorriNia.Core.Update;

/// <summary>
/// Parses and validates the inner update manifest, producing a fully populated UpdateManifestV1 or
/// a single human-readable error. The first failing check wins, so error messages reflect field
/// order.
/// </summary>
public static class UpdateManifestParser
{
    /// <summary>
    /// Closed allowlist of update channels the agent trusts. Any manifest
    /// carrying another value is rejected at parse time.
    /// </summary>
    private static readonly HashSet<string> AllowedChannels = new(StringComparer.Ordinal)
    {
        "stable",
        "beta",
        "internal"
    };

    /// <summary>
    /// Byte-span entry point. Malformed JSON, trailing commas and comments all fail here with one
    /// generic message before any field is inspected.
    /// </summary>
    public static bool TryParse(
        ReadOnlySpan<byte> utf8Json,
        out UpdateManifestV1? manifest,
        out string error)
    {
        manifest = null;
        error = string.Empty;
        JsonDocument doc;
        try
        {
            // Detached document: the caller may reuse or clear the payload buffer
            // without breaking manifest access.
            doc = JsonDocument.Parse(
                utf8Json.ToArray(),
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                });
        }
        catch (JsonException)
        {
            error = "Manifest JSON is invalid.";
            return false;
        }

        // The document is disposed after the element overload returns; nothing in the built
        // manifest keeps a reference to JsonElement data, only copied strings and numbers.
        using (doc)
        {
            return TryParse(doc.RootElement, out manifest, out error);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: identity (schema, version, product), then release fields,
    /// artifact, optional thumbprints and health check, and finally the mandatory rollback block.
    /// All string comparisons are ordinal, so "Stable" or "MSI" are rejected.
    /// </summary>
    public static bool TryParse(
        JsonElement root,
        out UpdateManifestV1? manifest,
        out string error)
    {
        manifest = null;
        error = string.Empty;

        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "Manifest root must be a JSON object.";
            return false;
        }

        if (!TryGetRequiredString(root, "schema", out var schema)
            || !string.Equals(schema, UpdateManifestV1.ExpectedSchema, StringComparison.Ordinal))
        {
            error = "Unknown or missing manifest schema.";
            return false;
        }

        if (!TryGetRequiredString(root, "schema_version", out var schemaVersion)
            || !string.Equals(
                schemaVersion,
                UpdateManifestV1.ExpectedSchemaVersion,
                StringComparison.Ordinal))
        {
            error = "Unknown or missing manifest schema_version.";
            return false;
        }

        if (!TryGetRequiredString(root, "product", out var product)
            || !string.Equals(product, UpdateManifestV1.ExpectedProduct, StringComparison.Ordinal))
        {
            error = "Manifest product is not obvaza-remote-assist-windows-agent.";
            return false;
        }

        // Version and security_floor are only required to be non-blank strings; no format is
        // enforced here.
        if (!TryGetRequiredString(root, "version", out var version))
        {
            error = "Manifest version is required.";
            return false;
        }

        if (!TryGetRequiredString(root, "channel", out var channel)
            || !AllowedChannels.Contains(channel))
        {
            error = "Manifest channel must be stable|beta|internal.";
            return false;
        }

        if (!TryGetRequiredString(root, "security_floor", out var securityFloor))
        {
            error = "Manifest security_floor is required.";
            return false;
        }

        if (!root.TryGetProperty("artifact", out var artifactEl)
            || artifactEl.ValueKind != JsonValueKind.Object)
        {
            error = "Manifest artifact object is required.";
            return false;
        }

        // Relative URLs and any scheme other than https (http, file, ftp) are rejected. Only the
        // scheme is compared case-insensitively.
        if (!TryGetRequiredString(artifactEl, "url", out var url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var resolved)
            || !string.Equals(
                resolved.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase))
        {
            error = "Manifest artifact.url must be an absolute https URL.";
            return false;
        }

        if (!TryGetRequiredString(artifactEl, "sha256", out var sha256)
            || !UpdateCryptoHelpers.IsLowercaseSha256Hex(sha256))
        {
            error = "Manifest artifact.sha256 must be 64 lowercase hex characters.";
            return false;
        }

        if (!TryGetRequiredString(artifactEl, "package_kind", out var packageKind)
            || !string.Equals(packageKind, "msi", StringComparison.Ordinal))
        {
            error = "Manifest package_kind must be msi.";
            return false;
        }

        // Absent, undefined and explicit null all leave SizeBytes null. Zero, negatives, fractions
        // such as 12.5 and numbers beyond Int64 fail.
        long? sizeBytes = null;
        if (artifactEl.TryGetProperty("size_bytes", out var sizeEl)
            && sizeEl.ValueKind is not JsonValueKind.Undefined
            and not JsonValueKind.Null)
        {
            if (sizeEl.ValueKind != JsonValueKind.Number
                || !sizeEl.TryGetInt64(out var size)
                || size <= 0)
            {
                error = "Manifest artifact.size_bytes must be a positive integer when present.";
                return false;
            }
            sizeBytes = size;
        }

        // An absent or null array yields an empty list, not null. One bad entry rejects the whole
        // manifest rather than being skipped, and duplicates are kept as given.
        var thumbprints = new List<string>();
        if (root.TryGetProperty("authenticode_thumbprints", out var thumbsEl)
            && thumbsEl.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            if (thumbsEl.ValueKind != JsonValueKind.Array)
            {
                error = "Manifest authenticode_thumbprints must be an array when present.";
                return false;
            }

            foreach (var item in thumbsEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    error = "Manifest authenticode_thumbprints entries must be strings.";
                    return false;
                }

                var current = item.GetString() ?? string.Empty;
                if (!UpdateCryptoHelpers.IsAuthenticodeThumbprint(current))
                {
                    error = "Manifest authenticode_thumbprints entry is not a valid uppercase hex thumbprint.";
                    return false;
                }

                thumbprints.Add(current);
            }
        }

        // Starts from the defaults (30 seconds, service required) so a health_check object with
        // only one field keeps the other default. Each field rebuilds the instance because the
        // properties are init-only.
        var health = new UpdateManifestHealthCheck();
        if (root.TryGetProperty("health_check", out var healthEl)
            && healthEl.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            if (healthEl.ValueKind != JsonValueKind.Object)
            {
                error = "Manifest health_check must be an object when present.";
                return false;
            }

            if (healthEl.TryGetProperty("grace_seconds", out var graceEl))
            {
                // The bounds are inclusive: 0 and 600 pass, 601 fails. TryGetInt32 also rejects
                // fractional values like 1.5.
                if (graceEl.ValueKind != JsonValueKind.Number
                    || !graceEl.TryGetInt32(out var grace)
                    || grace is < 0 or > 600)
                {
                    error = "Manifest health_check.grace_seconds must be an integer in 0..600.";
                    return false;
                }
                health = new UpdateManifestHealthCheck
                {
                    GraceSeconds = grace,
                    RequireServiceRunning = health.RequireServiceRunning,
                };
            }

            if (healthEl.TryGetProperty("require_service_running", out var reqEl))
            {
                if (reqEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    error = "Manifest health_check.require_service_running must be a boolean.";
                    return false;
                }
                health = new UpdateManifestHealthCheck
                {
                    GraceSeconds = health.GraceSeconds,
                    RequireServiceRunning = reqEl.GetBoolean(),
                };
            }
        }

        // Unlike health_check, rollback is mandatory. A false, missing or non-boolean
        // retain_identity fails, so every accepted manifest carries RetainIdentity = true.
        if (!root.TryGetProperty("rollback", out var rollbackEl)
            || rollbackEl.ValueKind != JsonValueKind.Object)
        {
            error = "Manifest rollback object is required.";
            return false;
        }

        if (!rollbackEl.TryGetProperty("retain_identity", out var retainEl)
            || retainEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !retainEl.GetBoolean())
        {
            error = "Manifest rollback.retain_identity must be true.";
            return false;
        }

        manifest = new UpdateManifestV1
        {
            Schema = schema,
            SchemaVersion = schemaVersion,
            Product = product,
            Version = version,
            Channel = channel,
            SecurityFloor = securityFloor,
            Artifact = new UpdateManifestArtifact
            {
                Url = url,
                Sha256 = sha256,
                SizeBytes = sizeBytes,
                PackageKind = packageKind,
            },
            AuthenticodeThumbprints = thumbprints,
            HealthCheck = health,
            Rollback = new UpdateManifestRollback { RetainIdentity = true },
        };
        return true;
    }

    /// <summary>
    /// Fails for a missing key, a non-string value, and empty or whitespace-only strings. The value
    /// is returned untrimmed.
    /// </summary>
    private static bool TryGetRequiredString(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var s = element.GetString();
        if (string.IsNullOrWhiteSpace(s))
            return false;

        value = s;
        return true;
    }
}
