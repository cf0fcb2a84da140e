namespace NorriNia.DesktopHost.Capture;

internal static class BgraFrameAnalysis
{
    // Samples a 64×48 grid and checks each colour channel against the threshold.
    private const int SampleColumns = 64;
    private const int SampleRows = 48;
    private const int DarkChannelThreshold = 8;

    /// <summary>
    /// Unreadable or undersized input counts as black, so callers treat it as a blank frame.
    /// </summary>
    public static bool IsNearlyBlack(byte[] bgra, int width, int height)
    {
        if (width < 1 || height < 1 || bgra.Length < width * height * 4)
        {
            return true;
        }

        var stride = width * 4;
        var brightSamples = 0;
        var sampled = 0;
        for (var row = 0; row < SampleRows; row++)
        {
            // Sample centres are offset by half a cell, so the index stays below height and width
            // and never reaches the edge.
            var y = (int)((row + 0.5) * height / SampleRows);
            for (var col = 0; col < SampleColumns; col++)
            {
                var x = (int)((col + 0.5) * width / SampleColumns);
                var i = y * stride + x * 4;
                sampled++;
                if (bgra[i] > DarkChannelThreshold || bgra[i + 1] > DarkChannelThreshold || bgra[i + 2] > DarkChannelThreshold)
                {
                    brightSamples++;
                }
            }
        }

        // Nearly black when at most 0.5% of the samples have a channel above the threshold.
        return brightSamples * 200 <= sampled;
    }
}
