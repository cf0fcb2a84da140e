namespace NorriNia.Core.Consent;

/// <summary>
/// Subset of the host→gateway vocabulary the
/// bridge acts on. Verdicts (<c>allow</c>/<c>deny</c>/<c>timeout</c>) and WebRTC
/// pass-through frames (<c>answer</c>/<c>ice_candidate</c>/<c>terminate</c>)
/// share the same pipe; non-WebRTC variants are parsed but not generated locally.
/// </summary>
public sealed record DesktopHostInboundMessage(
    string Type,
    Guid SessionId,
    string? Sdp,
    string? Candidate,
    string? SdpMid,
    int? SdpMLineIndex,
    string? Reason,
    bool Disconnected,
    string? InputKind = null,
    int? AbsX = null,
    int? AbsY = null,
    string? Button = null,
    bool? Down = null,
    long? CorrId = null,
    string? ElevateUsername = null,
    string? ElevateDomain = null,
    string? ElevatePassword = null);
