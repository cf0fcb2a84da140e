/*
 * Downloads, verifies and installs an agent MSI update, and falls back to reinstalling a
 * previously promoted package when install or the health check fails. ExecuteAsync runs a fixed
 * pipeline. It prepares and secures a staging directory, then downloads a size-capped manifest and
 * checks it by hash and Ed25519 signature. It checks version, channel and security floor, and
 * resolves a thumbprint allowlist. It downloads the artifact to disk, hashes it and checks
 * Authenticode, writes metadata, re-verifies the package, installs it, optionally waits for the
 * service, and finally promotes the staged package to "previous". Each checked refusal returns a
 * result from Rejected or RolledBack instead of throwing, while OperationCanceledException is
 * rethrown. The staged and previous packages and their metadata files on disk carry state from one
 * run to the next.
 */
using System.Net.Http.Headers;
using System.Text;
using NorriNia.Core.Identity;
using NorriNia.Core.Jobs;
using NorriNia.Contracts.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Update;

/// <summary>
/// Executes <c>self.update :agent</c> using the hardened staging model.
/// </summary>
public sealed class UpdateManager
{
    /// <summary>
    /// Manifest cap of 256 KiB (262,144 bytes), enforced by DownloadBytesAsync against both the
    /// Content-Length header and the bytes actually read.
    /// </summary>
    public const long MaxManifestBytes = 256 * 1024;

    /// <summary>
    /// Artifact cap of 512 MiB (536,870,912 bytes). It is checked against the manifest's declared
    /// size, the Content-Length header and the running total while streaming to disk.
    /// </summary>
    public const long MaxArtifactBytes = 512L * 1024 * 1024;

    private readonly AgentUpdateTrustOptions _options;
    private readonly IEd25519ManifestVerifier _ed25519;
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly IAgentPackageInstaller _installer;
    private readonly IAgentServiceHealthCheck _health;
    private readonly IAgentVersionReader _versionReader;
    private readonly IUpdateStagingAcl _stagingAcl;
    /// <summary>
    /// Optional handler shared by every HttpClient this class creates. CreateHttpClient never
    /// disposes it.
    /// </summary>
    private readonly HttpMessageHandler? _httpHandler;
    private readonly ILogger<UpdateManager>? _logger;
    /// <summary>
    /// When non-whitespace, this path replaces the root from UpdateStaging.TryResolveStagingRoot,
    /// but the ACL step still runs on it.
    /// </summary>
    private readonly string? _stagingRootOverride;

    /// <summary>
    /// The six verifier, installer and reader dependencies are required and throw on null. The
    /// handler, logger and staging override may be null, and a null stagingAcl falls back to
    /// ProgramDataUpdateStagingAcl.
    /// </summary>
    public UpdateManager(
        AgentUpdateTrustOptions options,
        IEd25519ManifestVerifier ed25519,
        IAuthenticodeVerifier authenticode,
        IAgentPackageInstaller installer,
        IAgentServiceHealthCheck health,
        IAgentVersionReader versionReader,
        HttpMessageHandler? httpHandler = null,
        ILogger<UpdateManager>? logger = null,
        string? stagingRootOverride = null,
        IUpdateStagingAcl? stagingAcl = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _ed25519 = ed25519 ?? throw new ArgumentNullException(nameof(ed25519));
        _authenticode = authenticode ?? throw new ArgumentNullException(nameof(authenticode));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _versionReader = versionReader ?? throw new ArgumentNullException(nameof(versionReader));
        _httpHandler = httpHandler;
        _logger = logger;
        _stagingRootOverride = stagingRootOverride;
        _stagingAcl = stagingAcl ?? new ProgramDataUpdateStagingAcl();
    }

    /// <summary>Execute a parsed agent update request.</summary>
    public async Task<UpdateManagerResult> ExecuteAsync(
        AgentUpdateRequest request,
        DeviceIdentity identity,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(identity);

        // Read once and reused: it is FromVersion in every result, the downgrade comparison and
        // the current marker.
        var fromVersion = _versionReader.GetInstalledVersion();
        string stagingRoot;

        if (!string.IsNullOrWhiteSpace(_stagingRootOverride))
        {
            // Normalised to an absolute path so all staged file paths derive from a full path.
            stagingRoot = Path.GetFullPath(_stagingRootOverride);
        }
        else if (!UpdateStaging.TryResolveStagingRoot(_options, out stagingRoot, out var pathError))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "staging_acl_failed", pathError);
        }

        // Runs before any download or file write, so nothing is staged when securing the directory
        // fails.
        if (!_stagingAcl.TrySecure(stagingRoot, out var aclError))
        {
            return Rejected(
                identity,
                fromVersion,
                request.TargetVersion,
                "staging_acl_failed",
                string.IsNullOrWhiteSpace(aclError) ? "Update staging directory ACL could not be applied." : aclError);
        }

        byte[] manifestBytes;
        try
        {
            manifestBytes = await DownloadBytesAsync(request.ManifestUrl, MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of being turned into a
            // verify_failed result by the general catch below. The same pattern repeats for each
            // download.
            throw;
        }
        catch (Exception)
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Manifest download failed.");
        }

        // Ordinal comparison, so the request's ManifestSha256 must match the helper's hex output
        // character for character, including letter case.
        var computedManifestSha = UpdateCryptoHelpers.Sha256HexLower(manifestBytes);
        if (!string.Equals(computedManifestSha, request.ManifestSha256, StringComparison.Ordinal))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Manifest SHA-256 mismatch.");
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = await ResolveSignatureAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Manifest signature download failed.");
        }

        // The signature is checked over the raw downloaded bytes before parsing, so the parser
        // only ever sees signed content. No key id is passed.
        if (!_ed25519.TryVerify(manifestBytes, signatureBytes, kid: null, out var sigError))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", sigError);
        }

        if (!UpdateManifestParser.TryParse(manifestBytes, out var manifest, out var parseError) || manifest is null)
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", parseError);
        }

        // Both the version and the channel must match the signed manifest exactly. This binds the
        // unsigned request fields to signed values.
        if (!string.Equals(manifest.Version, request.TargetVersion, StringComparison.Ordinal))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "invalid_parameters", "target_version must equal manifest version.");
        }

        if (!string.Equals(manifest.Channel, request.Channel, StringComparison.Ordinal))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "invalid_parameters", "channel must equal manifest channel.");
        }

        // A manifest may not offer a version below its own floor. For example, version 1.4.0 with
        // security_floor 1.5.0 compares below zero and is rejected.
        if (UpdateCryptoHelpers.CompareVersionStrings(manifest.Version, manifest.SecurityFloor) < 0)
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "security_floor", "Target version is below security_floor.");
        }

        if (UpdateCryptoHelpers.CompareVersionStrings(manifest.Version, fromVersion) < 0
            && UpdateCryptoHelpers.CompareVersionStrings(manifest.Version, manifest.SecurityFloor) < 0)
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "security_floor", "Downgrade target is below security_floor.");
        }

        // Combines the config and manifest thumbprint lists into the allowlist used for every
        // Authenticode check of this package.
        if (!TryResolveThumbprintAllowlist(
                manifest.AuthenticodeThumbprints,
                _options.AuthenticodeThumbprints,
                out var thumbAllow,
                out var thumbError))
        {
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", thumbError);
        }

        var stagedMsi = UpdateStaging.StagedMsiPath(stagingRoot);
        var stagedMeta = UpdateStaging.StagedMetaPath(stagingRoot);

        try
        {
            // Leftovers must go before the download because DownloadToFileAsync opens the target
            // with FileMode.CreateNew, which fails if the file exists.
            if (File.Exists(stagedMsi))
            {
                File.Delete(stagedMsi);
            }

            if (File.Exists(stagedMeta))
            {
                File.Delete(stagedMeta);
            }

            await DownloadToFileAsync(
                    manifest.Artifact.Url,
                    stagedMsi,
                    MaxArtifactBytes,
                    manifest.Artifact.SizeBytes,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Removes any partial file left by a failed or oversized download.
            TryDelete(stagedMsi);
            TryDelete(stagedMeta);
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Artifact download failed.");
        }

        string artifactSha;
        try
        {
            // The hash is taken from the file as written to disk, not from the network stream.
            await using var fileStream = new FileStream(
                stagedMsi,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            artifactSha = await UpdateCryptoHelpers.Sha256HexLowerAsync(fileStream, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            TryDelete(stagedMsi);
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Artifact hash failed.");
        }

        if (!string.Equals(artifactSha, manifest.Artifact.Sha256, StringComparison.Ordinal))
        {
            TryDelete(stagedMsi);
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Artifact SHA-256 mismatch.");
        }

        var authenticode = _authenticode.Verify(stagedMsi, thumbAllow);
        if (!authenticode.Success)
        {
            TryDelete(stagedMsi);
            // The verifier's own reason code is passed through, and "unsigned" is used when it
            // gives none.
            var reason = string.IsNullOrWhiteSpace(authenticode.ReasonCode) ? "unsigned" : authenticode.ReasonCode!;
            return Rejected(identity, fromVersion, request.TargetVersion, reason, authenticode.Message ?? "Authenticode verification failed.");
        }

        // The metadata records the verified hash and effective allowlist. This lets
        // TryReverifyPackageBeforeInstallAsync check the file later, including during a rollback,
        // without the manifest.
        UpdateStaging.WriteArtifactMeta(stagedMeta, artifactSha, thumbAllow);

        var previousPath = UpdateStaging.PreviousMsiPath(stagingRoot);
        var previousMeta = UpdateStaging.PreviousMetaPath(stagingRoot);
        // Captured before installing. Rollback needs both the previous MSI and its metadata, and
        // they exist only after an earlier run reached PromoteStagedToPrevious.
        var hadPrevious = File.Exists(previousPath) && File.Exists(previousMeta);

        UpdateStaging.WriteCurrentMarker(stagingRoot, fromVersion, manifest.Version);
        File.WriteAllBytes(UpdateStaging.ManifestPath(stagingRoot), manifestBytes);

        // The request timeout minus 30 seconds, but never below 60. For example, 600 gives 570
        // seconds and 45 gives 60 seconds. The same value is used for a rollback install.
        var installTimeout = TimeSpan.FromSeconds(Math.Max(60, request.TimeoutSeconds - 30));
        _logger?.LogInformation(
            "Activating agent update from {FromVersion} to {ToVersion} (ring {Ring}).",
            fromVersion,
            manifest.Version,
            request.Ring);

        // Hash and Authenticode are checked again just before install, so a staged file changed
        // after the first verification is not installed.
        if (!await TryReverifyPackageBeforeInstallAsync(stagedMsi, stagedMeta, thumbAllow, cancellationToken).ConfigureAwait(false))
        {
            TryDelete(stagedMsi);
            TryDelete(stagedMeta);
            return Rejected(identity, fromVersion, request.TargetVersion, "verify_failed", "Package re-verification before activate failed.");
        }

        var install = await _installer.InstallMsiAsync(stagedMsi, installTimeout, cancellationToken).ConfigureAwait(false);
        if (!install.Success)
        {
            // If the previous package reinstalls, the result is rolled_back. Otherwise it is
            // rejected with the installer's message. The staged files are removed either way.
            var rollbackOk = await TryRollbackAsync(previousPath, previousMeta, hadPrevious, installTimeout, cancellationToken).ConfigureAwait(false);
            TryDelete(stagedMsi);
            TryDelete(stagedMeta);
            return rollbackOk
                ? RolledBack(identity, fromVersion, request.TargetVersion, "install_failed")
                : Rejected(identity, fromVersion, request.TargetVersion, "install_failed", install.ErrorMessage ?? "Install failed.");
        }

        if (manifest.HealthCheck.RequireServiceRunning)
        {
            // A negative grace period from the manifest is clamped to zero seconds.
            var grace = TimeSpan.FromSeconds(Math.Max(0, manifest.HealthCheck.GraceSeconds));
            var healthy = await _health.WaitForServiceRunningAsync(_options.ServiceName, grace, cancellationToken).ConfigureAwait(false);
            if (!healthy)
            {
                var rollbackOk = await TryRollbackAsync(previousPath, previousMeta, hadPrevious, installTimeout, cancellationToken).ConfigureAwait(false);
                TryDelete(stagedMsi);
                TryDelete(stagedMeta);
                return rollbackOk
                    ? RolledBack(identity, fromVersion, request.TargetVersion, "health_failed")
                    : Rejected(
                        identity,
                        fromVersion,
                        request.TargetVersion,
                        "health_failed",
                        hadPrevious
                            ? "Service health-check failed and rollback was unavailable."
                            : "Service health-check failed; rollback unavailable until a prior successful update has promoted previous.msi.");
            }
        }

        try
        {
            // A promotion failure is only logged and the update is still reported as installed.
            // The next run may then have no previous package to roll back to.
            UpdateStaging.PromoteStagedToPrevious(stagingRoot);
        }
        catch
        {
            _logger?.LogWarning("Failed to promote staged MSI to previous after successful update.");
        }

        return new UpdateManagerResult
        {
            Success = true,
            Status = "installed",
            FromVersion = fromVersion,
            ToVersion = manifest.Version,
            Uid = identity.Uid,
            DeviceId = identity.DeviceId.ToString("D"),
            JobActionResult = BuildOkResult(identity, fromVersion, manifest.Version, "installed", reasonCode: null),
        };
    }

    /// <summary>
    /// Returns false without installing anything when the previous pair is missing or fails
    /// re-verification. Passing a null override makes the re-check use the allowlist stored in the
    /// previous package's own metadata.
    /// </summary>
    private async Task<bool> TryRollbackAsync(
        string previousMsiPath,
        string previousMetaPath,
        bool hadPrevious,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (!hadPrevious || !File.Exists(previousMsiPath) || !File.Exists(previousMetaPath))
        {
            return false;
        }

        if (!await TryReverifyPackageBeforeInstallAsync(previousMsiPath, previousMetaPath, allowedThumbprintsOverride: null, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        var rollback = await _installer.InstallMsiAsync(previousMsiPath, timeout, cancellationToken).ConfigureAwait(false);
        return rollback.Success;
    }

    /// <summary>
    /// Reads the expected hash and thumbprints from the metadata file and rehashes the MSI. It then
    /// runs Authenticode with the override, or the stored list when the override is null. A missing
    /// file, unreadable metadata, a read or hash exception, or a mismatch all yield false.
    /// </summary>
    private async Task<bool> TryReverifyPackageBeforeInstallAsync(
        string msiPath,
        string metaPath,
        IReadOnlyList<string>? allowedThumbprintsOverride,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(msiPath))
        {
            return false;
        }

        if (!UpdateStaging.TryReadArtifactMeta(metaPath, out var expectedSha, out var metaThumbs, out _))
        {
            return false;
        }

        try
        {
            await using var fileStream = new FileStream(
                msiPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var actualSha = await UpdateCryptoHelpers.Sha256HexLowerAsync(fileStream, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualSha, expectedSha, StringComparison.Ordinal))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        var allow = allowedThumbprintsOverride ?? metaThumbs;
        var authenticode = _authenticode.Verify(msiPath, allow);
        return authenticode.Success;
    }

    /// <summary>
    /// An inline ManifestSig takes precedence. Otherwise up to 16,384 bytes are fetched from
    /// ManifestSigUrl. A body of exactly 64 bytes is used as the raw signature, and anything else
    /// is treated as UTF-8 text. With neither field set, the null URL fails the https check and
    /// ExecuteAsync reports a signature download failure.
    /// </summary>
    private async Task<byte[]> ResolveSignatureAsync(AgentUpdateRequest request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(request.ManifestSig))
        {
            return DecodeSignature(request.ManifestSig);
        }

        var downloaded = await DownloadBytesAsync(request.ManifestSigUrl!, maxBytes: 16384, cancellationToken).ConfigureAwait(false);
        if (downloaded.Length == 64)
        {
            return downloaded;
        }

        var text = Encoding.UTF8.GetString(downloaded).Trim();
        return DecodeSignature(text);
    }

    /// <summary>
    /// Tries base64 first and accepts it only if it decodes to exactly 64 bytes, e.g. an
    /// 88-character base64 string. A 128-character hex string is also valid base64 but decodes to
    /// 96 bytes, so it falls through to hex decoding. Convert.FromHexString throws FormatException
    /// on non-hex characters, and that is caught by the caller.
    /// </summary>
    private static byte[] DecodeSignature(string value)
    {
        var trimmed = value.Trim();
        try
        {
            var fromBase64 = Convert.FromBase64String(trimmed);
            if (fromBase64.Length == 64)
            {
                return fromBase64;
            }
        }
        catch (FormatException)
        {
        }

        if (trimmed.Length == 128)
        {
            return Convert.FromHexString(trimmed);
        }

        throw new InvalidOperationException("Invalid Ed25519 signature encoding.");
    }

    /// <summary>
    /// Only absolute https URLs are accepted. ResponseHeadersRead lets the size checks run before
    /// the body is buffered. The result is the whole body as one array of at most maxBytes.
    /// </summary>
    private async Task<byte[]> DownloadBytesAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("URL must be https.");
        }

        using var http = CreateHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Download failed.");
        }

        // A missing header passes this check, so the running total in the loop below is what
        // actually enforces the cap.
        if (response.Content.Headers.ContentLength is { } declared && (declared < 0 || declared > maxBytes))
        {
            throw new InvalidOperationException("Download exceeds size limit.");
        }

        await using var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            // Stops as soon as the cap is crossed. With maxBytes 16,384, reads of 16,000 and then
            // 500 bytes reach 16,500 and throw before the second chunk is written.
            if (total > maxBytes)
            {
                throw new InvalidOperationException("Download exceeds size limit.");
            }

            await ms.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Same bounds as DownloadBytesAsync, but the body is streamed to a new file. A manifest size
    /// of null or zero skips the declared-size check. On any throw a partial file may remain, which
    /// the caller deletes.
    /// </summary>
    private async Task DownloadToFileAsync(
        string url,
        string filePath,
        long maxBytes,
        long? expectedSize,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("URL must be https.");
        }

        if (expectedSize is > 0 && expectedSize.Value > maxBytes)
        {
            throw new InvalidOperationException("Declared size exceeds limit.");
        }

        using var http = CreateHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Download failed.");
        }

        if (response.Content.Headers.ContentLength is { } declared && (declared < 0 || declared > maxBytes))
        {
            throw new InvalidOperationException("Download exceeds size limit.");
        }

        await using var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew with FileShare.None fails if the file already exists and blocks other access
        // while writing.
        await using var file = new FileStream(
            filePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            if (total > maxBytes)
            {
                throw new InvalidOperationException("Download exceeds size limit.");
            }

            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The timeout is infinite, so a download is bounded only by the cancellation token and the
    /// size caps. disposeHandler: false keeps the injected handler usable after each per-call
    /// client is disposed.
    /// </summary>
    private HttpClient CreateHttpClient()
    {
        if (_httpHandler is not null)
        {
            return new HttpClient(_httpHandler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        }

        return new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// An empty config list yields the manifest list, and an empty manifest list yields the config
    /// list. When both are non-empty, the result is their ordinal intersection in manifest order
    /// with duplicates removed, e.g. manifest [A, B, B] and config [B, C] give [B]. No overlap
    /// fails. If both lists are empty, it succeeds with an empty allowlist.
    /// </summary>
    internal static bool TryResolveThumbprintAllowlist(
        IReadOnlyList<string> fromManifest,
        IReadOnlyList<string> fromConfig,
        out IReadOnlyList<string> allowlist,
        out string error)
    {
        error = string.Empty;
        allowlist = Array.Empty<string>();

        if (fromConfig.Count == 0)
        {
            allowlist = fromManifest;
            return true;
        }

        if (fromManifest.Count == 0)
        {
            allowlist = fromConfig;
            return true;
        }

        var configSet = new HashSet<string>(fromConfig, StringComparer.Ordinal);
        var intersection = fromManifest.Where(configSet.Contains).Distinct(StringComparer.Ordinal).ToList();
        if (intersection.Count == 0)
        {
            error = "Authenticode thumbprint allowlist intersection of config and manifest is empty.";
            return false;
        }

        allowlist = intersection;
        return true;
    }

    /// <summary>
    /// Errors are swallowed so that cleanup cannot replace the result being returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// ToVersion is the requested target, because the manifest may not have been parsed yet. The
    /// message appears only in the JobActionResult.
    /// </summary>
    private static UpdateManagerResult Rejected(
        DeviceIdentity identity,
        string fromVersion,
        string toVersion,
        string reasonCode,
        string message)
    {
        return new UpdateManagerResult
        {
            Success = false,
            Status = "rejected",
            FromVersion = fromVersion,
            ToVersion = toVersion,
            Uid = identity.Uid,
            DeviceId = identity.DeviceId.ToString("D"),
            ReasonCode = reasonCode,
            JobActionResult = BuildFailResult(identity, fromVersion, toVersion, "rejected", reasonCode, message),
        };
    }

    /// <summary>
    /// Success stays false even when the rollback worked, and it carries a fixed message in place
    /// of the installer's error.
    /// </summary>
    private static UpdateManagerResult RolledBack(
        DeviceIdentity identity,
        string fromVersion,
        string toVersion,
        string reasonCode)
    {
        return new UpdateManagerResult
        {
            Success = false,
            Status = "rolled_back",
            FromVersion = fromVersion,
            ToVersion = toVersion,
            Uid = identity.Uid,
            DeviceId = identity.DeviceId.ToString("D"),
            ReasonCode = reasonCode,
            JobActionResult = BuildFailResult(
                identity,
                fromVersion,
                toVersion,
                "rolled_back",
                reasonCode,
                "Update rolled back; identity retained."),
        };
    }

    private static JobActionResult BuildOkResult(
        DeviceIdentity identity,
        string fromVersion,
        string toVersion,
        string status,
        string? reasonCode)
    {
        var payload = BuildPayload(identity, fromVersion, toVersion, status, reasonCode);
        return JobActionResult.Ok(payload);
    }

    private static JobActionResult BuildFailResult(
        DeviceIdentity identity,
        string fromVersion,
        string toVersion,
        string status,
        string reasonCode,
        string message)
    {
        var payload = BuildPayload(identity, fromVersion, toVersion, status, reasonCode);
        return JobActionResult.Fail(reasonCode, message, payload);
    }

    /// <summary>
    /// reason_code is added only when non-whitespace, so the success payload has no such key.
    /// Serialised with AgentJson.Options.
    /// </summary>
    private static JsonElement BuildPayload(
        DeviceIdentity identity,
        string fromVersion,
        string toVersion,
        string status,
        string? reasonCode)
    {
        var payload = new Dictionary<string, object?>
        {
            ["status"] = status,
            ["from_version"] = fromVersion,
            ["to_version"] = toVersion,
            ["uid"] = identity.Uid,
            ["device_id"] = identity.DeviceId.ToString("D"),
        };

        if (!string.IsNullOrWhiteSpace(reasonCode))
        {
            payload["reason_code"] = reasonCode;
        }

        return JsonSerializer.SerializeToElement(payload, AgentJson.Options);
    }
}

/// <summary>Parsed update request params for <c>self.update :agent</c>.</summary>
public sealed class AgentUpdateRequest
{
    public required string TargetVersion { get; init; }

    public required string Channel { get; init; }

    public required string Ring { get; init; }

    public required string ManifestUrl { get; init; }

    public required string ManifestSha256 { get; init; }

    /// <summary>
    /// When non-whitespace, this inline value is used and ManifestSigUrl is ignored.
    /// </summary>
    public string? ManifestSig { get; init; }

    public string? ManifestSigUrl { get; init; }

    /// <summary>
    /// Only used to derive the install timeout, as this value minus 30 seconds with a floor of 60.
    /// </summary>
    public required int TimeoutSeconds { get; init; }
}

/// <summary>Canonical job outcome for an update activation attempt.</summary>
public sealed class UpdateManagerResult
{
    public required bool Success { get; init; }

    public required string Status { get; init; }

    public required string FromVersion { get; init; }

    public required string ToVersion { get; init; }

    public required string Uid { get; init; }

    public required string DeviceId { get; init; }

    /// <summary>
    /// Null on success, and set from the rejection or rollback reason otherwise.
    /// </summary>
    public string? ReasonCode { get; init; }

    public required JobActionResult JobActionResult { get; init; }
}
