using NorriNia.Contracts.Ipc;

namespace NorriNia.Core.Consent;

/// <summary>
/// The agent's end of one session's pipe to the SecureHost process: attach, input and
/// stop go out; capture notices, a local stop and the loss of the pipe come back as events.
/// </summary>
public interface ISecureHostBridge
{
    Guid SessionId { get; }

    event Action? LocalUserStopRequested;

    event Action<SecureHostIpcPayload>? CaptureMetaReceived;

    event Action? Disconnected;

    string? CaptureSectionName { get; }

    int SlotBytes { get; }

    bool IsAlive { get; }

    bool IsAttached { get; }

    bool? CaptureProbeOk { get; }

    Task SendAttachAsync(CancellationToken cancellationToken);

    Task<bool> TrySendInputAsync(SecureHostIpcPayload inputPayload, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
