/*
 * Turns an agent-update job's dispatch parameters into an AgentUpdateRequest and hands it to
 * UpdateManager, whose outcome supplies the job result. ExecuteAsync calls TryParse first, and the
 * manager is reached only when every check passes. TryParse checks, in a fixed order, the object
 * shape, unknown keys, required fields, channel, ring, hash format, manifest URL scheme, timeout
 * range and the single signature source. The first check that fails decides the invalid_parameters
 * message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorriNia.Core.Update;
using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Validates the update request fully before handing it to the update manager, which produces the
/// job result.
/// </summary>
public sealed class AgentUpdateHandler(
    UpdateManager updateManager
) : IJobActionHandler
{
    /// <summary>
    /// Unknown keys fail the job, so every new parameter must be added here.
    /// </summary>
    private static readonly string[] AllowedKeys =
    [
        "target_version",
        "channel",
        "ring",
        "manifest_url",
        "manifest_sha256",
        "manifest_sig",
        "manifest_sig_url",
        "timeout_seconds",
    ];
    /// <summary>
    /// Channels and rings are matched ordinally, so "Stable" or "PCT5" are rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedChannels = new(StringComparer.Ordinal)
    {
        "stable",
        "beta",
        "internal",
    };
    /// <summary>
    /// Channel and ring are checked on their own, so any pairing passes, e.g. beta with pct100;
    /// "internal" is valid in both sets.
    /// </summary>
    private static readonly HashSet<string> AllowedRings = new(StringComparer.Ordinal)
    {
        "internal",
        "pct5",
        "pct25",
        "pct100",
    };
    /// <summary>
    /// A null manager fails when the handler is constructed, not on its first job.
    /// </summary>
    private readonly UpdateManager _updateManager = updateManager
        ?? throw new ArgumentNullException(nameof(updateManager));

    public string ActionType => JobActions.AgentUpdate;

    public int ActionVersion => JobActions.AgentUpdateVersion;

    public async Task<JobActionResult> ExecuteAsync(JobActionContext context, CancellationToken cancellationToken)
    {
        // This is the only cancellation check before parsing; after that the token goes to the
        // manager.
        cancellationToken.ThrowIfCancellationRequested();

        if (!TryParse(
            context.Dispatch.Parameters,
            out var request,
            out var failure))
        {
            // On false, TryParse always sets failure.
            return failure!;
        }

        // The ! is sound because TryParse returns true only after it assigns request.
        var outcome = await _updateManager.ExecuteAsync(
            request!,
            context.Identity,
            cancellationToken
        ).ConfigureAwait(false);
        // The result comes from the manager's outcome, so this handler decides only about bad
        // parameters, not whether the update succeeds.
        return outcome.JobActionResult;
    }

    /// <summary>
    /// On true, request is set and failure is null; on every false return, failure is set and
    /// request stays null.
    /// </summary>
    internal static bool TryParse(
        System.Text.Json.JsonElement dispatchParameters,
        out AgentUpdateRequest? request,
        out JobActionResult? failure)
    {
        // Both outs are cleared up front so that every early return leaves them assigned.
        request = null;
        failure = null;

        if (!JobParameters.TryGetObject(dispatchParameters, out var parameters))
        {
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters must be a JSON object."
            );
            return false;
        }

        // Unknown keys are checked before required fields, so a misspelt "channnel" reports the
        // unsupported property rather than the generic missing-fields message.
        if (!JobParameters.HasOnlyAllowedProperties(
            parameters,
            AllowedKeys,
            out var unknownKey
        ))
        {
            failure = JobActionResult.Fail(
                "invalid_parameters",
                $"parameters contains unsupported property '{unknownKey}'."
            );
            return false;
        }

        // Short-circuits on the first missing or mistyped field, so the message lists every
        // required field rather than the failing one.
        if (!JobParameters.TryGetRequiredString(parameters, "target_version", out var targetVersion)
            || !JobParameters.TryGetRequiredString(parameters, "channel", out var channel)
            || !JobParameters.TryGetRequiredString(parameters, "ring", out var ring)
            || !JobParameters.TryGetRequiredString(parameters, "manifest_url", out var manifestUrl)
            || !JobParameters.TryGetRequiredString(parameters, "manifest_sha256", out var manifestSha256)
            || !JobParameters.TryGetRequiredPositiveInt32(parameters, "timeout_seconds", out var timeoutSeconds))
        {
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.target_version, channel, ring, manifest_url, "
                + "manifest_sha256, and timeout_seconds are required."
            );
            return false;
        }

        // Channel is checked before ring, so a request with both wrong reports only the channel.
        if (!AllowedChannels.Contains(channel!))
        {
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.channel must be stable|beta|internal."
            );
            return false;
        }

        if (!AllowedRings.Contains(ring!))
        {
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.ring must be internal|pct5|pct25|pct100."
            );
            return false;
        }

        if (!UpdateCryptoHelpers.IsLowercaseSha256Hex(manifestSha256!))
        {
            // This check runs after the required-field check, so the hash is present but may still
            // be in the wrong form.
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.manifest_sha256 must be 64 lowercase hex characters."
            );
            return false;
        }

        // Only the scheme is checked; host and path are passed through unchanged.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var baseUri)
            || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // An http URL and a relative path both fail here.
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.manifest_url must be an absolute https URL."
            );
            return false;
        }

        // Timeout must lie in 60..7200 seconds, that is one minute to two hours.
        if (timeoutSeconds < 60 || timeoutSeconds > 7200)
        {
            // The bounds are inclusive, so 60 and 7200 pass while 59 and 7201 fail.
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "parameters.timeout_seconds must be between 60 and 7200."
            );
            return false;
        }

        // A key present with a JSON null counts as absent, so null plus a URL is still valid.
        var hasSig = parameters.TryGetProperty("manifest_sig", out var sigElement)
            && sigElement.ValueKind is not (System.Text.Json.JsonValueKind.Undefined
                or System.Text.Json.JsonValueKind.Null);
        // A missing key makes TryGetProperty return false, so an absent key counts the same as a
        // null one.
        var hasSigUrl = parameters.TryGetProperty("manifest_sig_url", out var sigUrlElement)
            && sigUrlElement.ValueKind is not (System.Text.Json.JsonValueKind.Undefined
                or System.Text.Json.JsonValueKind.Null);

        // Neither or both signature sources are rejected; exactly one must be supplied.
        if (hasSig == hasSigUrl)
        {
            // For example, if both are null or absent, this is false == false and fails; if
            // manifest_sig is "abc" and manifest_sig_url is null, this is true != false and
            // continues.
            failure = JobActionResult.Fail(
                "invalid_parameters",
                "Exactly one of parameters.manifest_sig or "
                + "parameters.manifest_sig_url is required."
            );
            return false;
        }

        // Only the branch taken below sets one of these, so the request carries exactly one
        // signature source.
        string? signature = null;
        string? signatureUrl = null;

        // Because of the check above, hasSig being true means hasSigUrl is false.
        if (hasSig)
        {
            // A signature made only of whitespace is rejected; Base64 content is not checked here.
            if (sigElement.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(sigElement.GetString()))
            {
                // For example, a number such as 5 or the string "   " is rejected.
                failure = JobActionResult.Fail(
                    "invalid_parameters",
                    "parameters.manifest_sig must be a non-empty Base64 string."
                );
                return false;
            }

            // The string is kept exactly as sent, without trimming.
            signature = sigElement.GetString();
        }
        else
        {
            // The key is known to be present and not null here; a non-string value, a relative URL
            // or an http URL all fail.
            if (sigUrlElement.ValueKind != System.Text.Json.JsonValueKind.String
                || !Uri.TryCreate(sigUrlElement.GetString(), UriKind.Absolute, out var sigUri)
                || !string.Equals(sigUri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
            {
                failure = JobActionResult.Fail(
                    "invalid_parameters",
                    "parameters.manifest_sig_url must be an absolute https URL."
                );
                return false;
            }

            signatureUrl = sigUrlElement.GetString();
        }

        // The manifest URL is stored as the original string, not in the parsed baseUri form.
        request = new AgentUpdateRequest
        {
            TargetVersion = targetVersion!,
            Channel = channel!,
            Ring = ring!,
            ManifestUrl = manifestUrl!,
            ManifestSha256 = manifestSha256!,
            ManifestSig = signature,
            ManifestSigUrl = signatureUrl,
            TimeoutSeconds = timeoutSeconds,
        };
        return true;
    }
}
