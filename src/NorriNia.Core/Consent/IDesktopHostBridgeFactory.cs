namespace NorriNia.Core.Consent;

/// <summary>Starts DesktopHost for a session and hands back its connected bridge.</summary>
public interface IDesktopHostBridgeFactory
{
    /// <summary>Returns null on any refusal or failure; throws only when the caller cancels.</summary>
    Task<IDesktopHostBridge?> TryStartAsync(Guid sessionId, CancellationToken cancellationToken);
}
