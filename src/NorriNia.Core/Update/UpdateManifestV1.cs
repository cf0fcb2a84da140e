namespace NorriNia.Core.Update;

/// <summary>
/// Parsed inner update manifest (after outer envelope verification).
/// </summary>
public sealed class UpdateManifestV1
{
    /// <summary>
    /// The parser compares these by ordinal equality against the manifest's schema, schema_version
    /// and product fields.
    /// </summary>
    public const string ExpectedSchema = "obvaza.rmm.agent-update-manifest";
    public const string ExpectedSchemaVersion = "1.0";
    public const string ExpectedProduct = "obvaza-remote-assist-windows-agent";

    public required string Schema { get; init; }
    public required string SchemaVersion { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    public required string Channel { get; init; }
    public required string SecurityFloor { get; init; }
    public required UpdateManifestArtifact Artifact { get; init; }
    /// <summary>
    /// Defaults to an empty array so consumers never see null when the property is omitted at
    /// construction.
    /// </summary>
    public IReadOnlyList<string> AuthenticodeThumbprints { get; init; } =
        Array.Empty<string>();
    public required UpdateManifestHealthCheck HealthCheck { get; init; }
    public required UpdateManifestRollback Rollback { get; init; }
}

public sealed class UpdateManifestArtifact
{
    public required string Url { get; init; }
    public required string Sha256 { get; init; }
    public long? SizeBytes { get; init; }
    public required string PackageKind { get; init; }
}

public sealed class UpdateManifestHealthCheck
{
    /// <summary>
    /// These defaults apply when the manifest has no health_check or omits one of its fields.
    /// </summary>
    public int GraceSeconds { get; init; } = 30;
    public bool RequireServiceRunning { get; init; } = true;
}

public sealed class UpdateManifestRollback
{
    /// <summary>
    /// The parser always sets this to true; a manifest cannot produce false.
    /// </summary>
    public bool RetainIdentity { get; init; } = true;
}
