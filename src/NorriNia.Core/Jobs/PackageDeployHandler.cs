using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Update;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Deploys an MSI: <c>{"url": "https://...", "sha256": "&lt;64 lowercase hex&gt;",
/// "timeout_seconds": 30..3600}</c>. The package is downloaded to a temporary file, its SHA-256 is
/// checked, and it is installed through the agent's MSI installer within the timeout. Success asks
/// the host to publish the software inventory again.
/// </summary>
public sealed class PackageDeployHandler(HttpMessageHandler? httpHandler = null, IAgentPackageInstaller? installer = null) : IJobActionHandler
{
    private static readonly string[] AllowedKeys = ["url", "sha256", "timeout_seconds"];

    private readonly IAgentPackageInstaller _installer = installer ?? new MsiPackageInstaller();

    public string ActionType => JobActions.PackageDeploy;

    public int ActionVersion => JobActions.PackageDeployVersion;

    public async Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!JobParameters.TryGetObject(context.Dispatch.Parameters, out var parameters))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object.");
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, AllowedKeys, out var unknownKey))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'.");
        }

        if (!JobParameters.TryGetRequiredString(parameters, "url", out var url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters.url must be an absolute https URL.");
        }

        if (!JobParameters.TryGetRequiredString(parameters, "sha256", out var sha256)
            || !UpdateCryptoHelpers.IsLowercaseSha256Hex(sha256!))
        {
            return JobActionResult.Fail("invalid_parameters", "parameters.sha256 must be 64 lowercase hex characters.");
        }

        if (!ScriptRunHandler.TryGetTimeoutSeconds(parameters, out var timeoutSeconds))
        {
            return JobActionResult.Fail("invalid_parameters", $"parameters.timeout_seconds must be an integer in {ScriptRunHandler.MinTimeoutSeconds}..{ScriptRunHandler.MaxTimeoutSeconds}.");
        }

        var deadline = DateTimeOffset.UtcNow.AddSeconds(timeoutSeconds);
        var msiPath = Path.Combine(Path.GetTempPath(), $"norrinia-package-{Guid.NewGuid():N}.msi");
        try
        {
            string actual;
            using (var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                downloadCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                try
                {
                    actual = await DownloadAsync(uri, msiPath, downloadCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return JobActionResult.Fail("timeout", $"Download did not finish within {timeoutSeconds} seconds.");
                }
                catch (HttpRequestException ex)
                {
                    return JobActionResult.Fail("download_failed", ex.Message);
                }
            }

            if (!string.Equals(actual, sha256, StringComparison.Ordinal))
            {
                return JobActionResult.Fail("hash_mismatch", "Downloaded package does not match parameters.sha256.");
            }

            var remaining = deadline - DateTimeOffset.UtcNow;
            var install = await _installer.InstallMsiAsync(
                msiPath,
                remaining > TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1),
                cancellationToken).ConfigureAwait(false);
            if (!install.Success)
            {
                return JobActionResult.Fail("install_failed", install.ErrorMessage ?? "Install failed.");
            }

            var result = JobActionResult.Ok(JsonSerializer.SerializeToElement(
                new Dictionary<string, object?>
                {
                    ["installed"] = true,
                    ["sha256"] = sha256,
                },
                AgentJson.Options));
            result.RequestSoftwareInventoryPublish = true;
            return result;
        }
        finally
        {
            try
            {
                File.Delete(msiPath);
            }
            catch
            {
                // Left to the temp folder's cleanup.
            }
        }
    }

    /// <summary>Streams the package to disk and returns its SHA-256 as lowercase hex.</summary>
    private async Task<string> DownloadAsync(Uri uri, string path, CancellationToken cancellationToken)
    {
        using var http = httpHandler is null
            ? new HttpClient { Timeout = Timeout.InfiniteTimeSpan }
            : new HttpClient(httpHandler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        int read;
        while ((read = await network.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
