using SharpDX;
using SharpDX.DXGI;

namespace NorriNia.DesktopHost.Capture;

internal static class DxgiOutputDuplicationExtensions
{
    /// <summary>
    /// AcquireNextFrame that returns its HRESULT (WaitTimeout, AccessLost, ...) instead of throwing.
    /// </summary>
    public static Result TryAcquireNextFrame(
        this OutputDuplication duplication,
        int timeoutInMilliseconds,
        out OutputDuplicateFrameInformation frameInfo,
        out Resource? desktopResource)
    {
        try
        {
            duplication.AcquireNextFrame(timeoutInMilliseconds, out frameInfo, out desktopResource);
            return Result.Ok;
        }
        catch (SharpDXException ex)
        {
            frameInfo = default;
            desktopResource = null;
            return ex.ResultCode;
        }
    }
}
