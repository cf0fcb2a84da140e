using System.Text.Json;
using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Media;

/// <summary>
/// Lab media metrics log: one JSON object per line in media-{role}.jsonl under
/// %ProgramData%\OBVAZA\RemoteAssist\media. Off unless OBVAZA_RA_MEDIA_JSONL or
/// RemoteAssist__MediaJsonlEnabled is 1/true/yes/on (RemoteAssistOptions.MediaJsonlEnabled).
/// The writer attached last is <see cref="Current"/>, where media code writes its events.
/// </summary>
public sealed class MediaJsonlWriter : IDisposable
{
    public const string EnvObvazaRa = "OBVAZA_RA_MEDIA_JSONL";
    public const string EnvRemoteAssist = "RemoteAssist__MediaJsonlEnabled";
    public const string EventSessionConfig = "session_config";

    private static MediaJsonlWriter? _current;

    private readonly object _gate = new();
    private readonly string _role;
    private StreamWriter? _writer;

    private MediaJsonlWriter(string filePath, string role, StreamWriter writer)
    {
        FilePath = filePath;
        _role = role;
        _writer = writer;
        RunId = Guid.NewGuid().ToString("N");
    }

    public static MediaJsonlWriter? Current => Volatile.Read(ref _current);

    public string FilePath { get; }

    public string RunId { get; }

    /// <summary>Opens the log for this process role and makes it current; null when the log is off or cannot be opened.</summary>
    public static MediaJsonlWriter? TryAttach(string role)
    {
        if (!RgbRefinementFeature.IsTruthy(Environment.GetEnvironmentVariable(EnvObvazaRa))
            && !RgbRefinementFeature.IsTruthy(Environment.GetEnvironmentVariable(EnvRemoteAssist)))
        {
            return null;
        }

        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OBVAZA",
                "RemoteAssist",
                "media");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"media-{role}.jsonl");
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            var writer = new MediaJsonlWriter(path, role, new StreamWriter(stream) { AutoFlush = true });
            Volatile.Write(ref _current, writer);
            return writer;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Appends one event line: time, run, role and event name, then the fields.</summary>
    public void Write(string eventName, Dictionary<string, object?> fields)
    {
        var line = new Dictionary<string, object?>
        {
            ["ts"] = DateTimeOffset.UtcNow.ToString("O"),
            ["run_id"] = RunId,
            ["role"] = _role,
            ["event"] = eventName,
        };
        foreach (var (key, value) in fields)
        {
            line[key] = value;
        }

        var json = JsonSerializer.Serialize(line);
        lock (_gate)
        {
            _writer?.WriteLine(json);
        }
    }

    public void WriteSessionConfig(Dictionary<string, object?> fields) => Write(EventSessionConfig, fields);

    public void Dispose()
    {
        Interlocked.CompareExchange(ref _current, null, this);
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
