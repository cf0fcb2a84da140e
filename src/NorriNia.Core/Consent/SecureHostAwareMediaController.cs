/*
 * Wraps an inner media controller so that SecureHost follows the session's lifecycle. On consent
 * acceptance, the inner controller runs first, then the coordinator is asked to start SecureHost.
 * On a remote or local session end, the inner controller runs first, then SecureHost is stopped.
 * Signaling and monitor switching pass straight through. A local-stop event from the coordinator
 * is audited and becomes a background TryLocalEndAsync, and a flag drops overlapping events.
 */
using NorriNia.Contracts.Wss;
using NorriNia.SecureHost.Ipc;
namespace NorriNia.Core.Consent;

/// <summary>
/// Обёртка медиа-контроллера: после принятия согласия запускает SecureHost, при завершении сессии
/// останавливает его; локальная остановка из SecureHost завершает сессию.
/// </summary>
public sealed class SecureHostAwareMediaController
    : IRemoteAssistMediaController,
        IAsyncDisposable
{
    private readonly IRemoteAssistMediaController _inner;
    private readonly ISecureHostLifecycleCoordinator _secureHost;
    /// <summary>
    /// Set to 1 while a local-stop event is being handled and reset in the background task's
    /// finally block.
    /// </summary>
    private int _handlingLocalStop;

    public SecureHostAwareMediaController(
        IRemoteAssistMediaController inner,
        ISecureHostLifecycleCoordinator secureHost)
    {
        _inner = inner;
        _secureHost = secureHost;
        _secureHost.LocalUserStopRequested += OnSecureHostLocalUserStop;
    }

    public bool IsMediaActive => _inner.IsMediaActive;

    public async Task OnConsentAcceptedAsync(
        Guid sessionId,
        Guid deviceId,
        CancellationToken cancellationToken)
    {
        await _inner.OnConsentAcceptedAsync(sessionId, deviceId, cancellationToken).ConfigureAwait(false);
        // If the inner call throws, SecureHost is not started.
        await _secureHost.TryStartOnAcceptedAsync(sessionId, cancellationToken).ConfigureAwait(false);
    }

    public SignalingHandleResult HandleAnswer(WebrtcSdpPayload payload, Guid localDeviceId) =>
        _inner.HandleAnswer(payload, localDeviceId);

    public SignalingHandleResult HandleIce(WebrtcIcePayload payload, Guid localDeviceId) =>
        _inner.HandleIce(payload, localDeviceId);

    public SignalingHandleResult HandleSessionEnd(SessionEndPayload payload, Guid localDeviceId)
    {
        var result = _inner.HandleSessionEnd(payload, localDeviceId);
        // SecureHost is stopped only when the inner controller applied the end now or already had;
        // any other result skips the stop.
        if (result is SignalingHandleResult.Handled or SignalingHandleResult.AlreadyApplied)
        {
            try
            {
                // Blocks synchronously because HandleSessionEnd is not async. Stop errors are
                // swallowed so the inner result is still returned.
                _secureHost.StopAsync(payload.SessionId, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
                // best‑effort
            }
        }

        return result;
    }

    public async Task<LocalSessionEndResult> TryLocalEndAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var result = await _inner.TryLocalEndAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // Stop runs whatever result the inner call returns, but not if it throws; unlike
        // HandleSessionEnd, stop errors propagate to the caller.
        await _secureHost.StopAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return result;
    }

    public Task<bool> TrySwitchMonitorAsync(Guid sessionId, int monitorIndex, CancellationToken cancellationToken) =>
        _inner.TrySwitchMonitorAsync(sessionId, monitorIndex, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing before the stop keeps a late local-stop event from starting a new local
        // end during disposal.
        _secureHost.LocalUserStopRequested -= OnSecureHostLocalUserStop;
        await _secureHost.StopAsync(null, CancellationToken.None).ConfigureAwait(false);
        if (_inner is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            return;
        }

        if (_inner is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    private void OnSecureHostLocalUserStop(Guid sessionId)
    {
        // Events that arrive while one is still being handled are dropped, not queued.
        if (Interlocked.Exchange(ref _handlingLocalStop, 1) != 0)
        {
            return;
        }

        // The audit entry is written on the event thread before the end starts, so it is recorded
        // even if TryLocalEndAsync later fails.
        SessionStopAudit.TryAppendUserStop(sessionId, "local_end");

        // fire‑and‑forget: локальное завершение сессии вне потока события.
        _ = Task.Run(async () =>
        {
            try
            {
                // Goes through this wrapper's TryLocalEndAsync, so SecureHost is stopped as well
                // as the inner session.
                await TryLocalEndAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Локальное завершение уже зафиксировано в SessionStopAudit.
            }
            finally
            {
                Interlocked.Exchange(ref _handlingLocalStop, 0);
            }
        });
    }
}
