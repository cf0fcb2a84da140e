using System.Runtime.InteropServices;
using SharpDX.MediaFoundation;

namespace NorriNia.DesktopHost.Capture;

internal sealed partial class MfHwLabH264EncoderEndpoint
{
    /// <summary>
    /// Pulls one encoded sample from the MFT (under _gate). False when the MFT needs more input or
    /// its output type changed (the types are then renegotiated); the payload is the Annex B
    /// access unit, or null when the sample was empty or over the size bound. The callers time
    /// the samples themselves, so durationMs is not needed here.
    /// </summary>
    private bool TryProcessOneOutput(uint durationMs, out byte[]? payload, out bool streamChanged)
    {
        payload = null;
        streamChanged = false;
        if (_transform is null)
        {
            return false;
        }

        // Unless the MFT provides its own samples, the caller hands in one large enough for the
        // stream's stated output size (at least one NV12 frame of the coded size).
        Sample? provided = null;
        if (!_outputProvidesSamples)
        {
            _transform.GetOutputStreamInfo(0, out var info);
            provided = MediaFactory.CreateSample();
            using var buffer = MediaFactory.CreateMemoryBuffer(Math.Max(info.CbSize, checked(_width * _height * 3) / 2));
            provided.AddBuffer(buffer);
        }

        var output = new TOutputDataBuffer { DwStreamID = 0, PSample = provided?.NativePointer ?? IntPtr.Zero };
        Sample? produced = null;
        try
        {
            var hr = _transform.ProcessOutput(0, ref output, out _);
            if (provided is null && output.PSample != IntPtr.Zero)
            {
                produced = new Sample(output.PSample);
            }

            if (output.PEvents != IntPtr.Zero)
            {
                Marshal.Release(output.PEvents);
            }

            if (hr.Code == MfETransformNeedMoreInput)
            {
                return false;
            }

            if (hr.Code == MfETransformStreamChange)
            {
                streamChanged = true;
                HandleStreamChangeLocked();
                return false;
            }

            hr.CheckError();
            var sample = produced ?? provided;
            payload = sample is null ? null : ReadSampleAnnexB(sample);
            return true;
        }
        finally
        {
            produced?.Dispose();
            provided?.Dispose();
        }
    }
}
