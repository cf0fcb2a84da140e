using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Consent;

/// <summary>
/// The agent's end of one session's pipe to the DesktopHost process: <c>desktop.*</c> messages go
/// out, the helper's messages come back through <see cref="Inbound"/>.
/// </summary>
public interface IDesktopHostBridge
{
    Guid SessionId { get; }

    bool IsAlive { get; }

    event Action<DesktopHostInboundMessage>? Inbound;

    Task SendStartAsync(
        Guid deviceId,
        IReadOnlyList<LabIceServerOptions> iceServers,
        IReadOnlyList<string> scopes,
        string? videoCodec,
        CancellationToken cancellationToken,
        int? monitorIndex = null);

    Task SendRefreshIceAsync(IReadOnlyList<LabIceServerOptions> iceServers, CancellationToken cancellationToken);

    Task SendAnswerAsync(string sdp, CancellationToken cancellationToken);

    Task SendIceAsync(string candidate, string? sdpMid, int? sdpMLineIndex, CancellationToken cancellationToken);

    Task SendEndAsync(string reason, CancellationToken cancellationToken);

    Task SendSwitchMonitorAsync(int monitorIndex, CancellationToken cancellationToken);

    Task SendSecureHostStateAsync(
        bool attached,
        CancellationToken cancellationToken,
        string? captureSection = null,
        int? slotBytes = null,
        bool? captureProbeOk = null);

    Task SendSecureHostCaptureMetaAsync(SecureHostIpcPayload meta, CancellationToken cancellationToken);

    Task SendInputAckAsync(long corrId, bool ok, string? reason, string? inputKind, CancellationToken cancellationToken);

    Task SendElevateResponseAsync(bool success, string? error, CancellationToken cancellationToken);

    Task SendSasResponseAsync(string status, CancellationToken cancellationToken);
}
