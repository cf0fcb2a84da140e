/*
 * Plain result and snapshot value types for encoder and capture code, holding data only with no
 * behaviour of their own.
 */
namespace NorriNia.DesktopHost.Capture;

internal readonly record struct ApplyRatesResult(ApplyStatus Status, int? ReadBackBps = null, string? Reason = null);

internal readonly record struct KeyFrameRequestResult(ApplyStatus Status, string? Reason);

/// <summary>D3D 소스 크기 대비 인코더 코딩 격자 스냅숏.</summary>
internal readonly record struct EncoderGeometrySnapshot(
    int SourceWidth, int SourceHeight,
    int VisibleWidth, int VisibleHeight,
    int CodedWidth, int CodedHeight);
