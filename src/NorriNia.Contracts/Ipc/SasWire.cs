/*
 * Builds the JSON request and result messages of a small status exchange as fixed strings, with
 * version 1 and the type names and statuses defined here.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>SAS request/result protocol.</summary>
public static class SasWire
{
    public const string RequestType = "sas";
    public const string ResultType = "sas.result";

    public const string StatusSent = "sent";
    public const string StatusDenied = "denied";
    public const string StatusUnsupported = "unsupported";
    public const string StatusThrottled = "throttled";
    public const string StatusFailed = "failed";
    public const string StatusApproved = "approved";

    public static string BuildRequest() =>
        "{\"v\":1,\"type\":\"sas\"}";

    /// <summary>
    /// Any status outside IsKnownStatus, including null and StatusApproved, is written as failed,
    /// so only the listed constants reach the unescaped string.
    /// </summary>
    public static string BuildResult(string status) =>
        $"{{\"v\":1,\"type\":\"{ResultType}\",\"status\":\"{(IsKnownStatus(status) ? status : StatusFailed)}\"}}";

    public static bool IsKnownStatus(string status) =>
        status is StatusSent or StatusDenied or StatusUnsupported or StatusThrottled or StatusFailed;
}
