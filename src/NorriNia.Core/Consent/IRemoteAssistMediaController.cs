using NorriNia.Contracts.Wss;

namespace NorriNia.Core.Consent;

/// <summary>
/// The service's media side of a remote-assist session: consent, signalling, local end and monitor
/// switch. The agent's service hands in the implementation.
/// </summary>
public interface IRemoteAssistMediaController
{
    bool IsMediaActive { get; }

    Task OnConsentAcceptedAsync(Guid sessionId, Guid deviceId, CancellationToken cancellationToken);

    SignalingHandleResult HandleAnswer(WebrtcSdpPayload payload, Guid localDeviceId);

    SignalingHandleResult HandleIce(WebrtcIcePayload payload, Guid localDeviceId);

    SignalingHandleResult HandleSessionEnd(SessionEndPayload payload, Guid localDeviceId);

    Task<LocalSessionEndResult> TryLocalEndAsync(Guid sessionId, CancellationToken cancellationToken);

    Task<bool> TrySwitchMonitorAsync(Guid sessionId, int monitorIndex, CancellationToken cancellationToken);
}

/// <summary>What a signalling message did to the session.</summary>
public enum SignalingHandleResult
{
    Ignored,
    Handled,
    AlreadyApplied
}

/// <summary>Outcome of ending a session from this machine.</summary>
public enum LocalSessionEndResult
{
    Ignored,
    Ended
}
