/*
 * Creates a hardware Direct3D 11 device together with its WinRT IDirect3DDevice wrapper, turns
 * WinRT capture surfaces into SharpDX textures, and copies a texture into a tightly packed BGRA
 * byte array. CreateDevices supplies the SharpDX device that CopyTextureToBgra needs, and
 * CreateTexture2D supplies its source textures. CopyTextureToBgra keeps a caller-owned staging
 * texture between calls through its ref parameter.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WinRT;
using D3D11Device = SharpDX.Direct3D11.Device;
using Device3 = SharpDX.DXGI.Device3;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace NorriNia.DesktopHost.Capture;

/// <summary>DXGI/D3D11 장치·표면 팩토리 P/Invoke 헬퍼.</summary>
internal static class Direct3D11CaptureHelpers
{
    /// <summary>
    /// Interface id passed to GetInterface in CreateTexture2D to ask a surface for its D3D11
    /// texture.
    /// </summary>
    private static readonly Guid Id3d11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    [DllImport("d3d11.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        nint dxgiDevice,
        out nint graphicsDevice);

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }

    public static (D3D11Device Device, IDirect3DDevice WinRtDevice) CreateDevices()
    {
        var device = new D3D11Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
        // Multithread protection makes the device lock around context calls, so the context can be
        // used from more than one thread.
        using (var mt = device.QueryInterface<DeviceMultithread>())
            mt.SetMultithreadProtected(true);

        using var dxgiDevice = device.QueryInterface<Device3>();
        // Wraps the DXGI device in a WinRT device; on failure the SharpDX device is disposed
        // before throwing so it does not leak.
        int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint graphicsDevice);
        if (hr != 0 || graphicsDevice == nint.Zero)
        {
            device.Dispose();
            throw new InvalidOperationException($"CreateDirect3D11DeviceFromDXGIDevice failed hr=0x{hr:X8}.");
        }

        IDirect3DDevice winRt;
        try
        {
            winRt = MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice);
        }
        catch
        {
            Marshal.Release(graphicsDevice);
            device.Dispose();
            throw;
        }

        // FromAbi holds its own reference, so the one the factory returned is released.
        Marshal.Release(graphicsDevice);

        return (device, winRt);
    }

    public static Texture2D CreateTexture2D(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = Id3d11Texture2D;
        // GetInterface is declared without PreserveSig, so a failing HRESULT surfaces as an
        // exception through COM interop; a zero pointer is checked separately.
        nint pTexture = access.GetInterface(ref iid);
        if (pTexture == nint.Zero)
            throw new InvalidOperationException("IDirect3DDxgiInterfaceAccess.GetInterface(ID3D11Texture2D) returned null.");

        return CppObject.FromPointer<Texture2D>(pTexture);
    }

    public static byte[] CopyTextureToBgra(
        D3D11Device device,
        DeviceContext context,
        Texture2D source,
        ref Texture2D? staging,
        out int width,
        out int height)
    {
        var desc = source.Description;
        width = desc.Width;
        height = desc.Height;

        // The staging texture is rebuilt only when it is missing or the source size changed, so
        // repeated captures at one size reuse a single CPU-readable copy; the old one is disposed
        // first.
        if (staging is null || staging.Description.Width != width || staging.Description.Height != height)
        {
            staging?.Dispose();
            staging = new Texture2D(device, new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None
            });
        }

        // The source texture is not mapped directly; the frame is copied into the CPU-readable
        // staging texture and mapped for reading there.
        context.CopyResource(staging, source);
        DataBox box = context.MapSubresource(
            staging,
            0,
            MapMode.Read,
            MapFlags.None);
        try
        {
            // Rows are copied one at a time because RowPitch may exceed width*4; width 1366 gives
            // 5464 bytes per row, and any padding past that in each mapped row is dropped.
            int rowBytes = width * 4;
            var bytes = new byte[rowBytes * height];
            int srcPitch = box.RowPitch;
            for (int y = 0; y < height; y++)
                Marshal.Copy(box.DataPointer + y * srcPitch, bytes, y * rowBytes, rowBytes);
            return bytes;
        }
        finally
        {
            // Unmap runs even if the copy throws, so the staging texture is not left mapped for
            // the next call.
            context.UnmapSubresource(staging, 0);
        }
    }
}
