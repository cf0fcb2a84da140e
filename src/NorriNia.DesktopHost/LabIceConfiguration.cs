/*
 * Records for one ICE candidate and for one ICE server's URLs and optional credentials.
 */
namespace NorriNia.DesktopHost;

internal sealed record LabIceCandidate(string Candidate, string SdpMid, int? SdpMLineIndex);

internal sealed record LabIceServerConfig(string Urls, string? Username, string? Credential);
