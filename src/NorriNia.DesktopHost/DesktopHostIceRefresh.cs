using NorriNia.Contracts.Ipc;
using Microsoft.Extensions.Logging;

namespace NorriNia.DesktopHost;

/// <summary>
/// <c>desktop.refresh_ice</c>: replaces the peer connection with one on the new ICE servers and
/// returns its offer. The old connection is closed first, so a failure leaves no ICE behind and the
/// service has to end the session.
/// </summary>
internal static class DesktopHostIceRefresh
{
    /// <summary>
    /// How long a recreated offer waits for its answer before the host ends the session; read when
    /// the host starts.
    /// </summary>
    public static TimeSpan DefaultRecreateAnswerTimeout { get; internal set; } = TimeSpan.FromSeconds(15);

    internal readonly record struct Outcome(bool Success, string? OfferSdp, string? FailReason);

    public static async Task<Outcome> TryRecreateAsync(
        SipSorceryLabWebRtcPeer peer,
        IReadOnlyList<DesktopHostIceServerIpc>? iceServers,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var count = iceServers?.Count ?? 0;
        if (iceServers is null || count == 0)
        {
            logger.LogWarning("desktop.refresh_ice recreate=fail ice_count={IceCount} (no usable ICE servers)", count);
            return new Outcome(false, null, DesktopHostIpcMessageTypes.ReasonIceRecreateFail);
        }

        try
        {
            var offer = await peer
                .RecreatePeerConnectionAsync(
                    iceServers.Select(s => new LabIceServerConfig(s.Urls, s.Username, s.Credential)).ToList(),
                    cancellationToken)
                .ConfigureAwait(false);
            logger.LogInformation("desktop.refresh_ice recreate=ok ice_count={IceCount}", count);
            return new Outcome(true, offer, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "desktop.refresh_ice recreate=fail ice_count={IceCount}", count);
            return new Outcome(false, null, DesktopHostIpcMessageTypes.ReasonIceRecreateFail);
        }
    }
}
