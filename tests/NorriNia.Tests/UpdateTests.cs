using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;
using NorriNia.Core.Jobs;
using NorriNia.Core.Update;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace NorriNia.Tests;

/// <summary>
/// agent.update end to end: AgentUpdateHandler → UpdateManager with the real Ed25519 verifier,
/// files served by an HttpMessageHandler, a temp staging root, and stand-ins for the Windows steps.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The only thumbprint the trust options allow.
    /// </summary>
    private const string Thumbprint = "0123456789ABCDEF0123456789ABCDEF01234567";
    private const string BaseUrl = "https://updates.test/agent/";

    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own staging root, removed in
    /// Dispose.
    /// </summary>
    private readonly string _stagingRoot = Path.Combine(Path.GetTempPath(), "norrinia-update-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A new key per test; the verifier trusts only its public key, under k1.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _signingKey = new(new SecureRandom());
    private readonly Dictionary<string, byte[]> _served = new(StringComparer.Ordinal);
    private readonly StandInInstaller _installer = new();
    private readonly StandInHealthCheck _health = new();
    private readonly DeviceIdentity _identity = new() { DeviceId = Guid.NewGuid(), Uid = "12345678" };

    public void Dispose()
    {
        if (Directory.Exists(_stagingRoot))
        {
            Directory.Delete(_stagingRoot, recursive: true);
        }
    }

    [Fact]
    public async Task Update_InstallsSignedPackage_AndKeepsItAsPrevious()
    {
        var artifact = Artifact("1.10.0");
        var manifest = Publish("1.10.0", securityFloor: "1.9.0", artifact);
        // Here the signature is served at a URL instead of being passed inline.
        _served[BaseUrl + "manifest.sig"] = Sign(manifest);

        var result = await RunAsync(Params("1.10.0", manifest, sigUrl: BaseUrl + "manifest.sig"));

        Assert.True(result.Success, result.ErrorMessage);
        var payload = result.Result!.Value;
        Assert.Equal("installed", payload.GetProperty("status").GetString());
        // from_version is what StandInVersionReader reports.
        Assert.Equal("1.0.0", payload.GetProperty("from_version").GetString());
        Assert.Equal("1.10.0", payload.GetProperty("to_version").GetString());
        Assert.Equal("12345678", payload.GetProperty("uid").GetString());
        var install = Assert.Single(_installer.Calls);
        Assert.Equal(artifact, install.Content);
        // Params sets timeout_seconds to 600, and the installer is given 570 seconds of it.
        Assert.Equal(TimeSpan.FromSeconds(570), install.Timeout);
        // The grace comes from the manifest's health_check grace_seconds of 5.
        Assert.Equal(TimeSpan.FromSeconds(5), _health.LastGrace);
        // The installed package is kept as the previous one, and the staged copy is removed.
        Assert.Equal(artifact, File.ReadAllBytes(Path.Combine(_stagingRoot, UpdateStaging.PreviousMsiFileName)));
        Assert.True(File.Exists(Path.Combine(_stagingRoot, UpdateStaging.PreviousMetaFileName)));
        Assert.False(File.Exists(Path.Combine(_stagingRoot, UpdateStaging.StagedMsiFileName)));
    }

    [Theory]
    [InlineData("bad_signature", "verify_failed")]
    [InlineData("manifest_hash", "verify_failed")]
    [InlineData("artifact_hash", "verify_failed")]
    [InlineData("security_floor", "security_floor")]
    [InlineData("signer_not_allowed", "unsigned")]
    public async Task Update_RejectsUntrustedInput_WithoutInstalling(string fault, string reasonCode)
    {
        var artifact = Artifact("2.0.0");
        // Each fault changes one thing, such as a floor of 2.0.1 above target 2.0.0 or an artifact
        // hash of 64 zeros.
        var manifest = Publish(
            "2.0.0",
            securityFloor: fault == "security_floor" ? "2.0.1" : "1.0.0",
            artifact,
            artifactSha: fault == "artifact_hash" ? new string('0', 64) : null);
        // bad_signature: the manifest is signed by a key the verifier does not know.
        var signature = fault == "bad_signature"
            ? Sign(manifest, new Ed25519PrivateKeyParameters(new SecureRandom()))
            : Sign(manifest);
        var parameters = Params("2.0.0", manifest, sig: Convert.ToBase64String(signature));
        if (fault == "manifest_hash")
        {
            // manifest_hash: the declared hash is of "{}", not of the served manifest.
            parameters["manifest_sha256"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("{}")));
        }

        // signer_not_allowed: the first two digits of the signer are changed, so it is not the
        // allowed thumbprint. This is reported as unsigned.
        var result = await RunAsync(parameters, authenticodeSigner: fault == "signer_not_allowed" ? "FF" + Thumbprint[2..] : Thumbprint);

        Assert.False(result.Success);
        Assert.Equal(reasonCode, result.ErrorCode);
        Assert.Equal("rejected", result.Result!.Value.GetProperty("status").GetString());
        Assert.Equal(reasonCode, result.Result!.Value.GetProperty("reason_code").GetString());
        Assert.Empty(_installer.Calls);
        Assert.False(File.Exists(Path.Combine(_stagingRoot, UpdateStaging.StagedMsiFileName)));
    }

    [Theory]
    [InlineData(true, false, "install_failed")]
    [InlineData(false, true, "health_failed")]
    public async Task Update_FailingAfterInstall_RollsBackToPreviousPackage(bool installFails, bool healthFails, string reasonCode)
    {
        var first = Artifact("1.1.0");
        var firstManifest = Publish("1.1.0", "1.0.0", first);
        // A first successful install leaves a previous package to roll back to.
        Assert.True((await RunAsync(Params("1.1.0", firstManifest, sig: Convert.ToBase64String(Sign(firstManifest))))).Success);

        var second = Artifact("1.2.0");
        var secondManifest = Publish("1.2.0", "1.0.0", second);
        // Only the staged path fails, so the rollback install from the previous path succeeds.
        _installer.FailPath = installFails ? Path.Combine(_stagingRoot, UpdateStaging.StagedMsiFileName) : null;
        _health.Healthy = !healthFails;

        // Here the signature is given in hex, not base64.
        var result = await RunAsync(Params("1.2.0", secondManifest, sig: Convert.ToHexString(Sign(secondManifest))));

        Assert.False(result.Success);
        Assert.Equal(reasonCode, result.ErrorCode);
        Assert.Equal("rolled_back", result.Result!.Value.GetProperty("status").GetString());
        // First, then second, then first again for the rollback.
        Assert.Equal(new[] { first, second, first }, _installer.Calls.Select(c => c.Content).ToArray());
        Assert.EndsWith(UpdateStaging.PreviousMsiFileName, _installer.Calls[^1].Path);
        Assert.Equal(first, File.ReadAllBytes(Path.Combine(_stagingRoot, UpdateStaging.PreviousMsiFileName)));
    }

    [Fact]
    public async Task Update_FailedInstallWithoutPreviousPackage_IsRejected()
    {
        var artifact = Artifact("1.1.0");
        var manifest = Publish("1.1.0", "1.0.0", artifact);
        _installer.FailPath = Path.Combine(_stagingRoot, UpdateStaging.StagedMsiFileName);

        var result = await RunAsync(Params("1.1.0", manifest, sig: Convert.ToBase64String(Sign(manifest))));

        Assert.Equal("install_failed", result.ErrorCode);
        Assert.Equal("rejected", result.Result!.Value.GetProperty("status").GetString());
        // With no previous package there is no rollback install.
        Assert.Single(_installer.Calls);
    }

    [Theory]
    [InlineData("[]", "JSON object")]
    [InlineData("""{"extra":1}""", "'extra'")]
    [InlineData("""{"target_version":" "}""", "are required")]
    [InlineData("""{"channel":"Stable"}""", "channel must be")]
    [InlineData("""{"ring":"PCT5"}""", "ring must be")]
    [InlineData("""{"manifest_sha256":"AB"}""", "manifest_sha256 must be")]
    [InlineData("""{"manifest_url":"http://updates.test/m.json"}""", "manifest_url must be")]
    [InlineData("""{"timeout_seconds":59}""", "timeout_seconds must be")]
    [InlineData("""{"manifest_sig_url":"https://updates.test/m.sig"}""", "Exactly one")]
    [InlineData("""{"manifest_sig":"  "}""", "manifest_sig must be")]
    [InlineData("""{"manifest_sig":null,"manifest_sig_url":"http://updates.test/m.sig"}""", "manifest_sig_url must be")]
    public async Task Handler_RejectsInvalidParameters(string overrides, string messagePart)
    {
        var handler = new AgentUpdateHandler(CreateManager(Thumbprint));
        JsonElement parameters;
        // A JSON array is passed as it is, to reach the object check.
        if (overrides.StartsWith('['))
        {
            parameters = JsonDocument.Parse(overrides).RootElement;
        }
        else
        {
            // Valid parameters; each row overrides or adds fields.
            var merged = new Dictionary<string, object?>
            {
                ["target_version"] = "2.0.0",
                ["channel"] = "stable",
                ["ring"] = "pct5",
                ["manifest_url"] = BaseUrl + "manifest.json",
                ["manifest_sha256"] = new string('a', 64),
                ["manifest_sig"] = "c2ln",
                ["timeout_seconds"] = 600,
            };
            foreach (var property in JsonDocument.Parse(overrides).RootElement.EnumerateObject())
            {
                // The override's JsonElement is serialized as it was parsed, so nulls and wrong
                // types reach the handler unchanged.
                merged[property.Name] = property.Value;
            }

            parameters = JsonSerializer.SerializeToElement(merged);
        }

        var result = await handler.ExecuteAsync(Context(parameters), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("invalid_parameters", result.ErrorCode);
        Assert.Contains(messagePart, result.ErrorMessage);
        Assert.Empty(_installer.Calls);
    }

    private async Task<JobActionResult> RunAsync(Dictionary<string, object?> parameters, string authenticodeSigner = Thumbprint)
    {
        var handler = new AgentUpdateHandler(CreateManager(authenticodeSigner));
        return await handler.ExecuteAsync(Context(JsonSerializer.SerializeToElement(parameters)), CancellationToken.None);
    }

    private UpdateManager CreateManager(string authenticodeSigner) =>
        new(
            new AgentUpdateTrustOptions { AuthenticodeThumbprints = [Thumbprint], ServiceName = "NorriNiaAgent" },
            new Ed25519ManifestVerifier(new Dictionary<string, byte[]> { ["k1"] = _signingKey.GeneratePublicKey().GetEncoded() }),
            new StandInAuthenticode(authenticodeSigner),
            _installer,
            _health,
            new StandInVersionReader(),
            new ServedFilesHandler(_served),
            logger: null,
            stagingRootOverride: _stagingRoot,
            stagingAcl: new StandInStagingAcl());

    private JobActionContext Context(JsonElement parameters) => new()
    {
        Dispatch = new JobDispatchPayload { ActionType = "agent.update", ActionVersion = 1, Parameters = parameters },
        Identity = _identity,
        AgentVersion = "1.0.0",
    };

    /// <summary>
    /// manifest_sig and manifest_sig_url are added only when given; the handler needs exactly one
    /// of them.
    /// </summary>
    private static Dictionary<string, object?> Params(string version, byte[] manifest, string? sig = null, string? sigUrl = null)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["target_version"] = version,
            ["channel"] = "stable",
            ["ring"] = "pct25",
            ["manifest_url"] = BaseUrl + version + "/manifest.json",
            ["manifest_sha256"] = Convert.ToHexStringLower(SHA256.HashData(manifest)),
            ["timeout_seconds"] = 600,
        };
        if (sig is not null)
        {
            parameters["manifest_sig"] = sig;
        }

        if (sigUrl is not null)
        {
            parameters["manifest_sig_url"] = sigUrl;
        }

        return parameters;
    }

    /// <summary>
    /// The content differs per version, so installer calls can be told apart by their bytes.
    /// </summary>
    private static byte[] Artifact(string version) => Encoding.UTF8.GetBytes("MSI package of agent " + version);

    /// <summary>Writes the manifest and the artifact where the update server would serve them.</summary>
    private byte[] Publish(string version, string securityFloor, byte[] artifact, string? artifactSha = null)
    {
        var artifactUrl = BaseUrl + version + "/agent.msi";
        _served[artifactUrl] = artifact;
        // The manifest hash and the signature cover these exact serialized bytes, which are also
        // what is served.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema"] = UpdateManifestV1.ExpectedSchema,
            ["schema_version"] = UpdateManifestV1.ExpectedSchemaVersion,
            ["product"] = UpdateManifestV1.ExpectedProduct,
            ["version"] = version,
            ["channel"] = "stable",
            ["security_floor"] = securityFloor,
            ["artifact"] = new Dictionary<string, object>
            {
                ["url"] = artifactUrl,
                ["sha256"] = artifactSha ?? Convert.ToHexStringLower(SHA256.HashData(artifact)),
                ["package_kind"] = "msi",
                ["size_bytes"] = artifact.Length,
            },
            ["authenticode_thumbprints"] = new[] { Thumbprint },
            ["health_check"] = new Dictionary<string, object> { ["grace_seconds"] = 5, ["require_service_running"] = true },
            ["rollback"] = new Dictionary<string, object> { ["retain_identity"] = true },
        });
        _served[BaseUrl + version + "/manifest.json"] = manifest;
        return manifest;
    }

    private byte[] Sign(byte[] manifest, Ed25519PrivateKeyParameters? key = null)
    {
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, key ?? _signingKey);
        signer.BlockUpdate(manifest, 0, manifest.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Serves the files the test wrote, by URL; anything else is 404.</summary>
    private sealed class ServedFilesHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Matched on the absolute URI, ordinally, as Publish and Params build it.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>Stands in for WinVerifyTrust: every file is signed by the given signer.</summary>
    private sealed class StandInAuthenticode(string signer) : IAuthenticodeVerifier
    {
        /// <summary>
        /// Passes only for a file that exists and a signer in the allowed list.
        /// </summary>
        public AuthenticodeVerifyResult Verify(string filePath, IReadOnlyList<string> allowedThumbprints) =>
            File.Exists(filePath) && allowedThumbprints.Contains(signer)
                ? new AuthenticodeVerifyResult { Success = true }
                : new AuthenticodeVerifyResult { Success = false, Message = "signer not allowed" };
    }

    /// <summary>Stands in for msiexec: records what it was asked to install; fails for FailPath.</summary>
    internal sealed class StandInInstaller : IAgentPackageInstaller
    {
        public List<(string Path, byte[] Content, TimeSpan Timeout)> Calls { get; } = [];

        public string? FailPath { get; set; }

        public Task<AgentPackageInstallResult> InstallMsiAsync(string msiPath, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The content is read at call time, so later changes to the staged or previous file do
            // not alter the record.
            Calls.Add((msiPath, File.ReadAllBytes(msiPath), timeout));
            // FailPath is matched by exact string, so only that one path fails.
            return Task.FromResult(new AgentPackageInstallResult
            {
                Success = msiPath != FailPath,
                ErrorMessage = msiPath == FailPath ? "msiexec exit 1603" : null,
            });
        }
    }

    private sealed class StandInHealthCheck : IAgentServiceHealthCheck
    {
        public bool Healthy { get; set; } = true;

        public TimeSpan? LastGrace { get; private set; }

        public Task<bool> WaitForServiceRunningAsync(string serviceName, TimeSpan grace, CancellationToken cancellationToken)
        {
            LastGrace = grace;
            return Task.FromResult(Healthy);
        }
    }

    private sealed class StandInVersionReader : IAgentVersionReader
    {
        public string GetInstalledVersion() => "1.0.0";
    }

    /// <summary>Stands in for the ProgramData ACL: only creates the folder.</summary>
    private sealed class StandInStagingAcl : IUpdateStagingAcl
    {
        public bool TrySecure(string directoryPath, out string? error)
        {
            Directory.CreateDirectory(directoryPath);
            error = null;
            return true;
        }
    }
}
