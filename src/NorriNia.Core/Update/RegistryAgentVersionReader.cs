using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NorriNia.Core.Update;

/// <summary>
/// Reads the installed agent version from the file version of the agent service's executable,
/// found through the service's ImagePath in the registry.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryAgentVersionReader(string serviceName) : IAgentVersionReader
{
    /// <summary>Returned when the service or its executable cannot be found.</summary>
    public const string UnknownVersion = "0.0.0";

    public string GetInstalledVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        if (key?.GetValue("ImagePath") is not string imagePath || string.IsNullOrWhiteSpace(imagePath))
        {
            return UnknownVersion;
        }

        // ImagePath is a command line: a quoted path, or an unquoted one that ends at ".exe".
        imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        string exePath;
        if (imagePath.StartsWith('"'))
        {
            var end = imagePath.IndexOf('"', 1);
            exePath = end > 1 ? imagePath[1..end] : imagePath.Trim('"');
        }
        else
        {
            var exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            exePath = exe >= 0 ? imagePath[..(exe + 4)] : imagePath;
        }

        if (!File.Exists(exePath))
        {
            return UnknownVersion;
        }

        var info = FileVersionInfo.GetVersionInfo(exePath);
        return string.IsNullOrWhiteSpace(info.FileVersion) ? UnknownVersion : info.FileVersion;
    }
}
