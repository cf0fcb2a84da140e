/*
 * Holds a target bitrate, a maximum bitrate and a target frame rate.
 */
namespace NorriNia.DesktopHost.Capture;

internal readonly record struct Rates(int TargetBps, int MaxBps, int TargetFps);
