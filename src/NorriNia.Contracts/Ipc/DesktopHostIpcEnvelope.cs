using System.Text.Json.Serialization;

namespace NorriNia.Contracts.Ipc;

/// <summary>
/// One envelope carries every Service-Helper desktop message. Type selects which payload fields
/// have meaning, and the rest stay null.
/// </summary>
public sealed class DesktopHostIpcEnvelope
{
    public int SchemaVersion { get; set; } = ContractVersions.DesktopHostIpcSchemaVersion;
    public string Type { get; set; } = string.Empty;
    public DesktopHostIpcPayload? Payload { get; set; }
}

public sealed class DesktopHostMonitorIpc
{
    /// <summary>Zero-based index in Windows monitor ordering (primary first when applicable).</summary>
    public int Index { get; set; }

    public int Left { get; set; }
    public int Top { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

public sealed class DesktopHostIceServerIpc
{
    public string Urls { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? Credential { get; set; }
}

public sealed class DesktopHostIpcPayload
{
    public Guid SessionId { get; set; }
    public Guid DeviceId { get; set; }
    public string? Sdp { get; set; }
    public string? Candidate { get; set; }
    public string? SdpMid { get; set; }
    /// <summary>
    /// Nullable so an absent m-line index stays distinct from index 0.
    /// </summary>
    public int? SdpMlineIndex { get; set; }

    /// <summary>Used when Helper emits <c>desktop.ice_recreate_failed</c> / <c>desktop.session_ended</c>.</summary>
    public string? Reason { get; set; }

    public IReadOnlyList<DesktopHostIceServerIpc>? IceServers { get; set; }

    /// <summary>When set, Helper starts capture after ICE config completes (Service relays consent; WebRTC opens after SDP).</summary>
    public IReadOnlyList<string>? Scopes { get; set; }

    public string? VideoCodec { get; set; }

    /// <summary>Legacy single-frame MJPEG fallback (Helper→Service). 0-based index in native Windows order.</summary>
    public int? MonitorIndex { get; set; }

    /// <summary>Lightweight multi-monitor enumeration for controller selector UI (see also Helper <c>monitors</c> message).</summary>
    public IReadOnlyList<DesktopHostMonitorIpc>? Monitors { get; set; }

    /// <summary>True when SecureHost child process is running (UAC / secure desktop capture target).</summary>
    public bool? SecureHostAttached { get; set; }

    /// <summary>One-shot Helper capture probe: shm, pipe, first_frame, no_monitor, n/a.</summary>
    public string? CaptureSection { get; set; }

    /// <summary>Shared-memory slot stride for the probed monitor (diagnostics only).</summary>
    public int? SlotBytes { get; set; }

    /// <summary>True when capture section were opened and at least one JPEG frame was captured.</summary>
    public bool? CaptureProbeOk { get; set; }

    /// <summary>Monotonic ShmFrameQueue counter for SecureHost → Service frame metadata.</summary>
    public long? Seq { get; set; }

    /// <summary>Shared-memory slot index (0 or 1), independent of Windows monitor index.</summary>
    public int? Slot { get; set; }

    /// <summary>Optional JPEG pixel width (emitted only when the value is meaningful).</summary>
    public int? Width { get; set; }

    /// <summary>Optional JPEG pixel height.</summary>
    public int? Height { get; set; }

    /// <summary>
    /// Nullable so frame-only fields drop out of other message types when written with
    /// WhenWritingNull.
    /// </summary>
    public int? Stride { get; set; }
    public string? Format { get; set; }
    public int? NativeWidth { get; set; }
    public int? NativeHeight { get; set; }

    /// <summary>Wire form of the desktop input kind (snake_case).</summary>
    public string? InputKind { get; set; }

    public int? AbsX { get; set; }
    public int? AbsY { get; set; }
    public string? Button { get; set; }
    public bool? Down { get; set; }

    /// <summary>Monotonically increasing correlation id for <c>desktop.input</c> / <c>desktop.input_ack</c>.</summary>
    public long? CorrId { get; set; }
    /// <summary>
    /// Pairs with CorrId on desktop.input_ack to report the outcome of one input event.
    /// </summary>
    public bool? Ok { get; set; }

    /// <summary>
    /// Optional admin-credential forwarding for the elevation flow.
    /// SECRET — must never be logged or persisted. Only populated on
    /// <see cref="DesktopHostIpcMessageTypes.DesktopElevate"/>; empty/null means
    /// the Helper should attempt a current-user retry only.
    /// </summary>
    public string? ElevateUsername { get; set; }

    /// <summary>
    /// Domain and password follow the same secret handling as ElevateUsername.
    /// </summary>
    public string? ElevateDomain { get; set; }
    public string? ElevatePassword { get; set; }

    /// <summary>
    /// Reply fields of desktop.elevate_response. ElevateError is set when the attempt is reported
    /// as failed.
    /// </summary>
    public bool? ElevateSuccess { get; set; }
    public string? ElevateError { get; set; }
}

/// <summary>Stable <c>type</c> strings for Service ↔ elevated ASKRHelper JSONL IPC (snake_case).</summary>
public static class DesktopHostIpcMessageTypes
{
    public const string DesktopStart = "desktop.start";
    public const string DesktopRefreshIce = "desktop.refresh_ice";
    public const string DesktopOffer = "desktop.offer";
    public const string DesktopAnswer = "desktop.answer";
    public const string DesktopIce = "desktop.ice";
    public const string DesktopEnd = "desktop.end";
    public const string DesktopUserStop = "desktop.user_stop";
    public const string DesktopSwitchMonitor = "desktop.switch_monitor";

    /// <summary>Helper → Service (and onward to controller): enumerated monitors + selected index.</summary>
    public const string DesktopMonitors = "desktop.monitors";

    /// <summary>Service → Helper: SecureHost child process state (UAC / secure desktop).</summary>
    public const string DesktopSecureHostState = "desktop.securehost_state";

    /// <summary>Helper → Service: capture probe (shm, first frame) without assuming RTCPeerConnection.</summary>
    public const string DesktopSecureHostCapture = "desktop.securehost_capture";

    public const string DesktopInput = "desktop.input";
    public const string DesktopInputAck = "desktop.input_ack";
    public const string DesktopElevate = "desktop.elevate";
    public const string DesktopElevateResponse = "desktop.elevate_response";

    public const string DesktopSas = "desktop.sas";
    public const string DesktopSasResponse = "desktop.sas_response";

    /// <summary>Refresh timer fired but <see cref="DesktopHostIpcPayload.CorrId"/> is missing/empty.</summary>
    public const string ReasonMissingCorrId = "missing_corr_id";

    /// <summary>Helper rejected RefreshIce (prior ICE cleared).</summary>
    public const string ReasonIceRecreateFail = "ice_recreate_fail";

    /// <summary>RefreshIce issued but no answer arrived within the window.</summary>
    public const string ReasonIceRecreateAnswerTimeout = "ice_recreate_answer_timeout";

    /// <summary>
    /// Allow-list of message types, matched ordinal and case-sensitive. A type added above must
    /// also be added here, or it is rejected. Reason strings are not types and are not listed.
    /// </summary>
    public static bool IsAllowed(string type)
    {
        return string.Equals(type, DesktopStart, StringComparison.Ordinal)
            || string.Equals(type, DesktopRefreshIce, StringComparison.Ordinal)
            || string.Equals(type, DesktopOffer, StringComparison.Ordinal)
            || string.Equals(type, DesktopAnswer, StringComparison.Ordinal)
            || string.Equals(type, DesktopIce, StringComparison.Ordinal)
            || string.Equals(type, DesktopEnd, StringComparison.Ordinal)
            || string.Equals(type, DesktopUserStop, StringComparison.Ordinal)
            || string.Equals(type, DesktopSwitchMonitor, StringComparison.Ordinal)
            || string.Equals(type, DesktopMonitors, StringComparison.Ordinal)
            || string.Equals(type, DesktopSecureHostState, StringComparison.Ordinal)
            || string.Equals(type, DesktopSecureHostCapture, StringComparison.Ordinal)
            || string.Equals(type, DesktopInput, StringComparison.Ordinal)
            || string.Equals(type, DesktopInputAck, StringComparison.Ordinal)
            || string.Equals(type, DesktopElevate, StringComparison.Ordinal)
            || string.Equals(type, DesktopElevateResponse, StringComparison.Ordinal)
            || string.Equals(type, DesktopSas, StringComparison.Ordinal)
            || string.Equals(type, DesktopSasResponse, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the two ICE recreate failures match. missing_corr_id returns false.
    /// </summary>
    public static bool IsIceRecreateFailReason(string reason)
    {
        return string.Equals(reason, ReasonIceRecreateFail, StringComparison.Ordinal)
            || string.Equals(reason, ReasonIceRecreateAnswerTimeout, StringComparison.Ordinal);
    }
}
