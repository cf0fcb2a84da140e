namespace NorriNia.Core.Consent;

/// <summary>Starts SecureHost for a session and hands back its connected bridge.</summary>
public interface ISecureHostBridgeFactory
{
    /// <summary>Returns null on any refusal or failure; throws only when the caller cancels.</summary>
    Task<ISecureHostBridge?> TryStartAsync(Guid sessionId, CancellationToken cancellationToken);
}
