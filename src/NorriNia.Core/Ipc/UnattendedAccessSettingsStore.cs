using System.Text.Json;
using NorriNia.Contracts.Json;
using NorriNia.Core.Consent;

namespace NorriNia.Core.Ipc;

/// <summary>
/// The unattended-access flag, kept in <c>unattended-access.json</c> under the agent's ProgramData
/// folder (CommonApplicationData/OBVAZA/RemoteAssist). A missing or unreadable file reads as off.
/// The pipe server changes it; the SecureHost and DesktopHost bridges read it as the policy.
/// </summary>
public sealed class UnattendedAccessSettingsStore : IUnattendedAccessSettings, IUnattendedAccessPolicy
{
    private readonly object _gate = new();
    private readonly string _path;
    private bool _enabled;

    /// <summary>With path null the ProgramData default is used.</summary>
    public UnattendedAccessSettingsStore(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? ResolveDefaultPath() : path;
        _enabled = Load(_path);
    }

    public static string ResolveDefaultPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OBVAZA",
            "RemoteAssist",
            "unattended-access.json");

    public bool IsEnabled
    {
        get
        {
            lock (_gate)
            {
                return _enabled;
            }
        }
    }

    public bool TrySet(bool enabled, string changedBy)
    {
        var state = new StoredState { Enabled = enabled, ChangedBy = changedBy, ChangedAtUtc = DateTimeOffset.UtcNow };
        lock (_gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Written beside the file and moved over it, so a crash never leaves half a file.
                var temp = _path + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state, AgentJson.Options));
                File.Move(temp, _path, overwrite: true);
                _enabled = enabled;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private static bool Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            return JsonSerializer.Deserialize<StoredState>(File.ReadAllBytes(path), AgentJson.Options)?.Enabled == true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private sealed class StoredState
    {
        public bool Enabled { get; set; }
        public string? ChangedBy { get; set; }
        public DateTimeOffset ChangedAtUtc { get; set; }
    }
}
