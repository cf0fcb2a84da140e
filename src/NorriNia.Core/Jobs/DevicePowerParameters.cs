/*
 * Validates power-job parameters and describes the scheduled action back as JSON. TryParse accepts
 * only a JSON object. It checks the keys present in a fixed order and stops at the first error,
 * returning a failed result with code invalid_parameters. Missing keys take defaults.
 * BuildSuccessResult turns a request plus reboot flag into the JSON result echoed for the job.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using NorriNia.Contracts.Json;

namespace NorriNia.Core.Jobs;

internal static class DevicePowerParameters
{
    /// <summary>
    /// Any property outside this list fails the whole parameters object, even if the known keys are
    /// valid.
    /// </summary>
    private static readonly string[] AllowedKeys = ["delay_seconds", "message", "force"];

    /// <summary>
    /// Used when delay_seconds is absent.
    /// </summary>
    public const int DefaultDelaySeconds = 60;
    public const int MaxDelaySeconds = 3600;
    public const int MaxMessageChars = 256;

    public static bool TryParse(
        JsonElement dispatchParameters,
        out SystemPowerRequest? request,
        out JobActionResult? failure)
    {
        // Both outs start null, so every failure path leaves request null and every success leaves
        // failure null.
        request = null;
        failure = null;

        if (!JobParameters.TryGetObject(dispatchParameters, out var parameters))
        {
            failure = JobActionResult.Fail("invalid_parameters", "parameters must be a JSON object.");
            return false;
        }

        if (!JobParameters.HasOnlyAllowedProperties(parameters, AllowedKeys, out var unknownKey))
        {
            failure = JobActionResult.Fail("invalid_parameters", $"parameters contains unsupported property '{unknownKey}'.");
            return false;
        }

        var delaySeconds = DefaultDelaySeconds;
        if (parameters.TryGetProperty("delay_seconds", out var delayEl))
        {
            // The Number check must come first, since TryGetInt32 throws on other kinds.
            // TryGetInt32 also rejects fractions such as 1.5 and values beyond Int32. The range is
            // inclusive: 0 and 3600 pass, -1 and 3601 fail.
            if (delayEl.ValueKind != JsonValueKind.Number || !delayEl.TryGetInt32(out delaySeconds) || delaySeconds < 0 || delaySeconds > MaxDelaySeconds)
            {
                failure = JobActionResult.Fail("invalid_parameters", $"parameters.delay_seconds must be an integer in 0..{MaxDelaySeconds}.");
                return false;
            }
        }

        string? message = null;
        if (parameters.TryGetProperty("message", out var msgEl))
        {
            // An explicit JSON null is treated the same as an absent message.
            if (msgEl.ValueKind == JsonValueKind.Null)
            {
                message = null;
            }
            else if (msgEl.ValueKind == JsonValueKind.String)
            {
                message = msgEl.GetString();
                // Length counts UTF-16 code units, so some characters use two of the 256.
                if (message is not null && message.Length > MaxMessageChars)
                {
                    failure = JobActionResult.Fail("invalid_parameters", $"parameters.message must be at most {MaxMessageChars} characters.");
                    return false;
                }
            }
            else
            {
                failure = JobActionResult.Fail("invalid_parameters", "parameters.message must be a string when present.");
                return false;
            }
        }

        // Apps are forced closed unless the caller sends force: false.
        var forceAppsClosed = true;
        if (parameters.TryGetProperty("force", out var forceEl))
        {
            // Only JSON true or false is accepted; a string "true" or the number 1 fails.
            if (forceEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                failure = JobActionResult.Fail("invalid_parameters", "parameters.force must be a boolean when present.");
                return false;
            }

            forceAppsClosed = forceEl.GetBoolean();
        }

        request = new SystemPowerRequest
        {
            RebootAfterShutdown = false,
            DelaySeconds = delaySeconds,
            Message = message,
            ForceAppsClosed = forceAppsClosed,
        };
        return true;
    }

    public static JsonElement BuildSuccessResult(SystemPowerRequest request, bool reboot)
    {
        var result = new Dictionary<string, object?>
        {
            ["scheduled"] = true,
            ["reboot"] = reboot,
            ["delay_seconds"] = request.DelaySeconds,
            ["force"] = request.ForceAppsClosed,
        };
        // A null or empty message is omitted from the result rather than echoed.
        if (!string.IsNullOrEmpty(request.Message))
        {
            result["message"] = request.Message;
        }

        using var doc = JsonDocument.Parse(
            JsonSerializer.Serialize(result, AgentJson.Options));
        return doc.RootElement.Clone();
    }
}
