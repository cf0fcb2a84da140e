namespace NorriNia.Contracts.Wss;

/// <summary>Decision values for <c>session.consent</c>.</summary>
public static class SessionConsentDecisions
{
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    public const string Expired = "expired";
}

/// <summary>Size limits for WebRTC signaling and session end messages.</summary>
public static class WebrtcSignalingLimits
{
    /// <summary>
    /// Limits are counted in UTF-16 chars of the string, not bytes; an SDP of exactly 65536 chars
    /// sits at the limit.
    /// </summary>
    public const int MaxSdpChars = 65536;
    public const int MaxCandidateChars = 4096;
    public const int MaxSessionEndMessageChars = 256;
}
