namespace NorriNia.Core.Ipc;

/// <summary>
/// The unattended-access flag as the pipe server reads and changes it.
/// </summary>
public interface IUnattendedAccessSettings
{
    bool IsEnabled { get; }

    /// <summary>
    /// Stores the flag; changedBy names who asked. False when it could not be stored, and the flag
    /// keeps its old value.
    /// </summary>
    bool TrySet(bool enabled, string changedBy);
}
