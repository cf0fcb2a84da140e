namespace NorriNia.Core.Consent;

/// <summary>
/// Starts and stops SecureHost alongside a remote-assist session. The agent's service hands in the
/// implementation.
/// </summary>
public interface ISecureHostLifecycleCoordinator
{
    /// <summary>Raised with the session id when the local user stops the session from SecureHost.</summary>
    event Action<Guid>? LocalUserStopRequested;

    Task TryStartOnAcceptedAsync(Guid sessionId, CancellationToken cancellationToken);

    /// <summary>Stops SecureHost for <paramref name="sessionId"/>; null stops it whatever session it serves.</summary>
    Task StopAsync(Guid? sessionId, CancellationToken cancellationToken);
}
