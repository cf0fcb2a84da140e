/*
 * Decides whether the experimental RGB refinement feature is on by checking, in order, an explicit
 * override, two environment variables, and a settings flag.
 */
namespace NorriNia.Contracts.Ipc;

/// <summary>
/// Experimental RGB refinement (JPEG baseline + VP9 delta). Default OFF until lab gate passes.
/// Override: <c>RemoteAssist__RgbRefinementEnabled=1</c> or <c>OBVAZA_RA_RGB_REFINEMENT=1</c>.
/// </summary>
public static class RgbRefinementFeature
{
    public const string EnvRemoteAssist = "RemoteAssist__RgbRefinementEnabled";
    public const string EnvObvazaRa = "OBVAZA_RA_RGB_REFINEMENT";

    /// <summary>
    /// A non-null override wins even when it is false. Otherwise either environment variable, read
    /// on every call, enables the feature. For example, with override null and
    /// OBVAZA_RA_RGB_REFINEMENT=" Yes", the result is true even if settingsEnabled is false.
    /// </summary>
    public static bool IsEnabled(bool? overrideValue = null, bool settingsEnabled = false)
    {
        if (overrideValue.HasValue)
        {
            return overrideValue.Value;
        }

        if (IsTruthy(Environment.GetEnvironmentVariable(EnvObvazaRa))
            || IsTruthy(Environment.GetEnvironmentVariable(EnvRemoteAssist)))
        {
            return true;
        }

        return settingsEnabled;
    }

    public static bool IsTruthy(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Trimming and lowercasing happen first, so " ON " counts as true but "2" or "enabled" do
        // not.
        return value.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "yes" or "on" => true,
            _ => false,
        };
    }
}
