/*
 * Carries one captured BGRA frame with its pixel size and duration. Only a null array is rejected,
 * and the sizes are not checked against the array length.
 */
namespace NorriNia.DesktopHost.Capture;

/// <summary>Raw BGRA frame handed to the lab encoder.</summary>
internal readonly struct LabRawVideoFrame
{
    public LabRawVideoFrame(byte[] bgra, int width, int height, uint durationMilliseconds)
    {
        Bgra = bgra ?? throw new ArgumentNullException(nameof(bgra));
        Width = width;
        Height = height;
        DurationMilliseconds = durationMilliseconds;
    }

    public byte[] Bgra { get; }

    public int Width { get; }

    public int Height { get; }

    public uint DurationMilliseconds { get; }
}
