/*
 * Decides whether the lab-only option to include the local indication overlay in captures is on,
 * using an explicit override or else an environment variable.
 */
namespace NorriNia.SecureHost;

/// <summary>Environment variable parsing for LAB-only SecureHost-owned indication inject gate.</summary>
internal static class SecureHostLabEnv
{
    /// <summary>LAB: include local overlay in SecureHost GDI bitmap.</summary>
    public const string EnvIndicationInCapture = "RemoteAssist__LabSecureHostIndicationInCapture";

    public static bool IsIndicationInCaptureEnabled(bool? overrideValue = null)
    {
        if (overrideValue is { } o)
        {
            return o;
        }
        return IsTruthy(Environment.GetEnvironmentVariable(EnvIndicationInCapture));
    }

    /// <summary>
    /// Trims and lowercases the value, so " Yes " counts; only 1, true, yes and on are true, and
    /// null, blank, 0 or any other text is false.
    /// </summary>
    internal static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        return value
            .Trim()
            .ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            _ => false,
        };
    }
}
