using NorriNia.Contracts.Ipc;

namespace NorriNia.DesktopHost.Input;

/// <summary>
/// Lab switch for secure-host input diagnostics (<c>RemoteAssist:LabSecureHostInputDiag</c>), read from
/// the environment of the DesktopHost process; off unless set.
/// </summary>
internal static class LabSecureHostInputDiag
{
    public const string EnvInputDiag = "RemoteAssist__LabSecureHostInputDiag";

    public static bool IsEnabled() =>
        RgbRefinementFeature.IsTruthy(Environment.GetEnvironmentVariable(EnvInputDiag));
}
