/*
 * Runs one job action from command-line arguments and reports the outcome as one JSON object on
 * standard output. Exit code 0 means success, 1 means the action failed or timed out, and 2 means
 * bad arguments or an unknown action. Main parses the arguments with TryParseArgs, builds a
 * context, picks a handler with CreateHandler and limits the run with a timeout from
 * ResolveWorkerTimeout. Output is written through WriteOk or WriteFail before Main returns.
 */
using NorriNia.Contracts.Json;
using NorriNia.Contracts.Wss;
using NorriNia.Core.Identity;
using NorriNia.Core.Jobs;
using System.Text.Json;
using NorriNia.Core.Inventory;

namespace NorriNia.JobWorker;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            if (!TryParseArgs(args, out var action, out var version, out var parametersJson, out var hangMs))
            {
                WriteFail("invalid_parameters", "Usage: --action <type> --version <n> --parameters <json>");
                return 2;
            }

            // Self-test mode waits the requested time and reports success without building a
            // context or running a handler. It runs before the version check, so the placeholder
            // action set by TryParseArgs never reaches CreateHandler.
            if (hangMs is > 0)
            {
                await Task.Delay(hangMs.Value).ConfigureAwait(false);
                WriteOk(JsonDocument.Parse("{\"hung\":false}").RootElement.Clone());
                return 0;
            }

            // Only version 1 is accepted, so --version 2 ends here with exit code 2.
            if (string.IsNullOrWhiteSpace(action) || version != 1)
            {
                WriteFail("unsupported_action", "Unknown or unsupported action.");
                return 2;
            }

            // An empty or blank --parameters value is treated as an empty object rather than as
            // invalid JSON.
            var parameters = string.IsNullOrWhiteSpace(parametersJson) ? "{}" : parametersJson;
            JsonDocument parsedParameters;
            try
            {
                parsedParameters = JsonDocument.Parse(parameters);
            }
            catch (JsonException)
            {
                // Parameters that are not JSON are bad arguments, like a broken command line.
                WriteFail("invalid_parameters", "--parameters is not valid JSON.");
                return 2;
            }

            // The document is disposed at the end of Main, so the context keeps a cloned root
            // element that does not depend on the document.
            using var parametersDoc = parsedParameters;
            // The job and target ids, device identity and agent token are all empty values, so
            // handlers get no real job or device data in this process.
            var context = new JobActionContext
            {
                Dispatch = new JobDispatchPayload
                {
                    JobId = Guid.Empty,
                    JobTargetId = Guid.Empty,
                    ActionType = action,
                    ActionVersion = version,
                    Parameters = parametersDoc.RootElement.Clone()
                },
                Identity = new DeviceIdentity { DeviceId = Guid.Empty, TenantId = Guid.Empty, Uid = string.Empty, AgentToken = string.Empty },
                AgentVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.1"
            };

            var handler = CreateHandler(action);
            if (handler is null)
            {
                WriteFail("unsupported_action", $"No worker handler for {action}.");
                return 2;
            }

            // When the timeout elapses the token is cancelled. An OperationCanceledException from
            // the handler is then reported as "timeout", but only if the handler observes the
            // token.
            using var cts = new CancellationTokenSource(ResolveWorkerTimeout(action, parametersDoc.RootElement));
            var result = await handler.ExecuteAsync(context, cts.Token).ConfigureAwait(false);
            if (result.Success)
            {
                // The publish request is passed on only for package.deploy. A handler for any
                // other action that sets it still gets a plain success result.
                var publish = result.RequestSoftwareInventoryPublish && string.Equals(action, "package.deploy", StringComparison.Ordinal);
                WriteOk(result.Result ?? JsonDocument.Parse("{}").RootElement.Clone(), publish);
                return 0;
            }

            WriteFail(result.ErrorCode ?? "action_failed", result.ErrorMessage ?? "Job worker failed.");
            return 1;
        }
        catch (OperationCanceledException)
        {
            WriteFail("timeout", "Job worker cancelled.");
            return 1;
        }
        catch (Exception)
        {
            WriteFail("action_failed", "Job worker failed.");
            return 1;
        }
    }

    /// <summary>
    /// For script.run or package.deploy with an integer timeout_seconds inside ScriptRunHandler's
    /// limits, the worker allows 30 extra seconds. For example, 120 gives 150 seconds. Other
    /// actions, missing or fractional values, and values out of range all get 55 seconds.
    /// </summary>
    internal static TimeSpan ResolveWorkerTimeout(string action, JsonElement parameters)
    {
        if ((string.Equals(action, "script.run", StringComparison.Ordinal) ||
             string.Equals(action, "package.deploy", StringComparison.Ordinal)) &&
            parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("timeout_seconds", out var timeoutElement) &&
            timeoutElement.ValueKind == JsonValueKind.Number &&
            timeoutElement.TryGetInt32(out var seconds) &&
            seconds is >= ScriptRunHandler.MinTimeoutSeconds and <= ScriptRunHandler.MaxTimeoutSeconds)
        {
            return TimeSpan.FromSeconds(seconds + 30);
        }

        return TimeSpan.FromSeconds(55);
    }

    /// <summary>
    /// An unknown action yields null, which Main reports as unsupported with exit code 2. Two
    /// spellings of the software refresh action build the same handler. Collectors get the assembly
    /// version, or "0.0.1" if it has none.
    /// </summary>
    private static IJobActionHandler? CreateHandler(string action)
    {
        return action switch
        {
            "service.start" => new ServiceStartHandler(),
            "service.stop" => new ServiceStopHandler(),
            "service.restart" => new ServiceRestartHandler(),
            "process.terminate" => new ProcessTerminateHandler(),
            "script.run" => new ScriptRunHandler(),
            "package.deploy" => new PackageDeployHandler(),
            "service.query" => new ServiceQueryHandler(),
            "process.list" => new ProcessListHandler(),
            "agent.health" => new AgentHealthHandler(),
            "inventory.refresh" => new InventoryRefreshHandler(new InventoryCollector(typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.1")),
            "inventory.software.refresh" => new InventorySoftwareRefreshHandler(new SoftwareInventoryCollector(typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.1")),
            "inventory.software_refresh" => new InventorySoftwareRefreshHandler(new SoftwareInventoryCollector(typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.1")),
            _ => null
        };
    }

    /// <summary>
    /// Arguments are read as flag and value pairs. An unknown flag, a bad number or a flag with no
    /// value makes parsing fail. A repeated flag keeps its last value. The version defaults to 1
    /// when it is not given.
    /// </summary>
    private static bool TryParseArgs(string[] args, out string action, out int version, out string parametersJson, out int? hangMs)
    {
        action = string.Empty;
        version = 1;
        parametersJson = "{}";
        hangMs = null;

        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            // A trailing flag with no value after it, as in "--action", fails the whole parse.
            if (i + 1 >= args.Length)
            {
                return false;
            }

            var value = args[++i];
            switch (token)
            {
                case "--action":
                    action = value;
                    break;
                case "--version":
                    if (!int.TryParse(value, out version))
                    {
                        return false;
                    }

                    break;
                case "--parameters":
                    parametersJson = value;
                    break;
                case "--self-test-hang-ms":
                    if (!int.TryParse(value, out var ms) || ms <= 0)
                    {
                        return false;
                    }

                    hangMs = ms;
                    action = "__self_test_hang";
                    break;
                default:
                    return false;
            }
        }

        // Parsing succeeds only when hang mode is set or an action was given, so an empty argument
        // list is a usage error.
        return hangMs is not null || !string.IsNullOrWhiteSpace(action);
    }

    /// <summary>
    /// The success object is built by hand around the result's raw JSON, for example
    /// {"success":true,"result":{},"request_software_inventory_publish":true}. No newline is
    /// written after it.
    /// </summary>
    private static void WriteOk(JsonElement result, bool requestSoftwareInventoryPublish = false)
    {
        Console.Out.Write("{\"success\":true,\"result\":");
        Console.Out.Write(result.GetRawText());
        if (requestSoftwareInventoryPublish)
        {
            Console.Out.Write(",\"request_software_inventory_publish\":true");
        }

        Console.Out.Write('}');
    }

    /// <summary>
    /// The failure object is serialized with the shared agent JSON options, carrying success false,
    /// the error code and the message.
    /// </summary>
    private static void WriteFail(string errorCode, string errorMessage)
    {
        var payload = new Dictionary<string, object?>
        {
            ["success"] = false,
            ["error_code"] = errorCode,
            ["error_message"] = errorMessage
        };
        Console.Out.Write(JsonSerializer.Serialize(payload, AgentJson.Options));
    }
}
