using NorriNia.Core.Security;

namespace NorriNia.Core.Update;

/// <summary>
/// ProgramData ACL for the update staging directory (SYSTEM + Administrators).
/// </summary>
public sealed class ProgramDataUpdateStagingAcl : IUpdateStagingAcl
{
    /// <summary>
    /// Creates the directory if needed before restricting it. Any exception is collapsed into a
    /// fixed message, so the cause is not surfaced.
    /// </summary>
    public bool TrySecure(string directoryPath, out string error)
    {
        error = string.Empty;
        try
        {
            Directory.CreateDirectory(directoryPath);
            ProgramDataAcl.RestrictDirectory(directoryPath);
            return true;
        }
        catch (Exception)
        {
            error = "Failed to apply SYSTEM+Administrators ACL to update staging directory.";
            return false;
        }
    }
}

/// <summary>
/// ProgramData staging paths and promote/rollback helpers for maintainer updates.
/// </summary>
public static class UpdateStaging
{
    public const string CurrentMarkerFileName = "current.json";
    public const string PreviousMsiFileName = "previous.msi";
    public const string PreviousMetaFileName = "previous.meta.json";
    public const string StagedMsiFileName = "staged.msi";
    public const string StagedMetaFileName = "staged.meta.json";
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// Every resolved staging root must stay under this directory. It is recomputed on each access.
    /// </summary>
    public static string AllowedStagingParent =>
        Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OBVAZA",
            "RemoteAssist"));

    /// <summary>
    /// Maps the configured relative name onto AllowedStagingParent, defaulting to "update-stage"
    /// when blank. There are three guards: a rooted path, a ".." segment, and a final containment
    /// check on the normalized full path.
    /// </summary>
    public static bool TryResolveStagingRoot(
        AgentUpdateTrustOptions options,
        out string stagingRoot,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(options);
        stagingRoot = string.Empty;
        error = string.Empty;

        var relative = string.IsNullOrWhiteSpace(options.StagingRelativeDirectory)
            ? "update-stage"
            : options.StagingRelativeDirectory.Trim();

        if (Path.IsPathRooted(relative))
        {
            error = "StagingRelativeDirectory must not be an absolute path.";
            return false;
        }

        if (ContainsDotDotSegment(relative))
        {
            error = "StagingRelativeDirectory must not contain '..' segments.";
            return false;
        }

        var parent = AllowedStagingParent;
        // GetFullPath normalizes the path before the containment test, so tricks the segment check
        // might miss are still caught here.
        var combined = Path.GetFullPath(Path.Combine(parent, relative));
        if (!IsUnderDirectory(combined, parent))
        {
            error = "Staging path escapes %ProgramData%\\OBVAZA\\RemoteAssist.";
            return false;
        }

        stagingRoot = combined;
        return true;
    }

    public static string ResolveStagingRoot(AgentUpdateTrustOptions options)
    {
        if (!TryResolveStagingRoot(options, out var root, out var resolveError))
            throw new InvalidOperationException(resolveError);
        return root;
    }

    public static string StagedMsiPath(string stagingRoot) =>
        Path.Combine(stagingRoot, StagedMsiFileName);

    public static string StagedMetaPath(string stagingRoot) =>
        Path.Combine(stagingRoot, StagedMetaFileName);

    public static string PreviousMsiPath(string stagingRoot) =>
        Path.Combine(stagingRoot, PreviousMsiFileName);

    public static string PreviousMetaPath(string stagingRoot) =>
        Path.Combine(stagingRoot, PreviousMetaFileName);

    public static string ManifestPath(string stagingRoot) =>
        Path.Combine(stagingRoot, ManifestFileName);

    /// <summary>
    /// Builds JSON by hand. Escape only handles backslash and quote, so the inputs must not contain
    /// control characters or the file becomes invalid JSON.
    /// </summary>
    public static void WriteCurrentMarker(
        string stagingRoot,
        string fromVersion,
        string toVersion)
    {
        var path = Path.Combine(stagingRoot, CurrentMarkerFileName);
        var json =
            $"{{\"from_version\":\"{Escape(fromVersion)}\",\"to_version\":\"{Escape(toVersion)}\"}}";
        File.WriteAllText(path, json);
    }

    public static void WriteArtifactMeta(
        string metaPath,
        string sha256HexLower,
        IReadOnlyList<string>? authenticodeThumbprints = null)
    {
        // A null or empty list both produce "[]". Example: ["AB","CD"] becomes ["AB","CD"] with
        // quoted, comma-joined entries.
        var thumbs = authenticodeThumbprints is { Count: > 0 }
            ? string.Join(",", authenticodeThumbprints.Select(t => $"\"{Escape(t)}\""))
            : string.Empty;
        var thumbJson = thumbs.Length == 0 ? "[]" : $"[{thumbs}]";
        var json =
            $"{{\"sha256\":\"{Escape(sha256HexLower)}\",\"authenticode_thumbprints\":{thumbJson}}}";
        File.WriteAllText(metaPath, json);
    }

    /// <summary>
    /// Returns false with a message when the file is missing, unparseable, or its sha256 is not 64
    /// lowercase hex characters. Non-string or blank thumbprint entries are skipped silently rather
    /// than failing.
    /// </summary>
    public static bool TryReadArtifactMeta(
        string metaPath,
        out string sha256,
        out IReadOnlyList<string> thumbprints,
        out string error)
    {
        sha256 = string.Empty;
        thumbprints = Array.Empty<string>();
        error = string.Empty;
        if (!File.Exists(metaPath))
        {
            error = "Artifact integrity marker is missing.";
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(metaPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("sha256", out var shaEl)
                || shaEl.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(shaEl.GetString())
                || !UpdateCryptoHelpers.IsLowercaseSha256Hex(shaEl.GetString()!))
            {
                error = "Artifact integrity marker sha256 is invalid.";
                return false;
            }
            sha256 = shaEl.GetString()!;

            var list = new List<string>();
            if (root.TryGetProperty("authenticode_thumbprints", out var thumbsEl)
                && thumbsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in thumbsEl.EnumerateArray())
                {
                    if (item.ValueKind == System.Text.Json.JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        list.Add(item.GetString()!);
                    }
                }
            }
            thumbprints = list;
            return true;
        }
        catch (Exception)
        {
            error = "Artifact integrity marker is unreadable.";
            return false;
        }
    }

    /// <summary>
    /// Replaces the rollback copy with the staged MSI and its metadata. It does nothing if there is
    /// no staged MSI. The MSI moves first, so a missing staged meta leaves previous.msi without a
    /// previous.meta.json.
    /// </summary>
    public static void PromoteStagedToPrevious(string stagingRoot)
    {
        var stagedMsi = StagedMsiPath(stagingRoot);
        var previousMsi = PreviousMsiPath(stagingRoot);
        var stagedMeta = StagedMetaPath(stagingRoot);
        var previousMeta = PreviousMetaPath(stagingRoot);

        if (!File.Exists(stagedMsi))
            return;

        if (File.Exists(previousMsi))
            File.Delete(previousMsi);

        File.Move(stagedMsi, previousMsi);

        if (File.Exists(previousMeta))
            File.Delete(previousMeta);

        if (File.Exists(stagedMeta))
            File.Move(stagedMeta, previousMeta);
    }

    /// <summary>
    /// The split catches a ".." that stands as its own segment. The substring checks also flag
    /// names like "a..\b" or "x..", which is stricter than segment matching.
    /// </summary>
    public static bool ContainsDotDotSegment(string relativePath)
    {
        foreach (var segment in relativePath.Split(
                     new[]
                     {
                         Path.DirectorySeparatorChar,
                         Path.AltDirectorySeparatorChar,
                     },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
                return true;
        }

        return relativePath.Contains(
                   $"..{Path.DirectorySeparatorChar}",
                   StringComparison.Ordinal)
               || relativePath.Contains(
                   $"..{Path.AltDirectorySeparatorChar}",
                   StringComparison.Ordinal)
               || relativePath.EndsWith("..", StringComparison.Ordinal);
    }

    /// <summary>
    /// The match is case-insensitive, as on Windows paths. The separator is appended before
    /// StartsWith so that "RemoteAssist2" is not treated as being under "RemoteAssist".
    /// </summary>
    public static bool IsUnderDirectory(string candidateFullPath, string parentFullPath)
    {
        var parent = parentFullPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (string.Equals(candidateFullPath, parent, StringComparison.OrdinalIgnoreCase))
            return true;

        return candidateFullPath.StartsWith(
            parent + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string Escape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
}
