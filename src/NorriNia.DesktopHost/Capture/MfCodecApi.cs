/*
 * Reaches the codec property interface of a Media Foundation transform by calling QueryInterface
 * on its raw pointer, then invokes that interface's methods straight from the vtable through
 * delegates. TryQuery yields the interface pointer that the other public helpers take along with a
 * property GUID. Those helpers build a VARIANT-shaped struct, call the native method and turn a
 * zero pointer or a negative HRESULT into false. The setters first ask the native support check
 * and do nothing for unsupported properties, while the getter skips that check.
 */
using System.Runtime.InteropServices;

namespace NorriNia.DesktopHost.Capture;

/// <summary>
/// ICodecApi via QueryInterface on the same raw IMFTransform (MF codec MFTs expose it).
/// </summary>
internal static class MfCodecApi
{
    /// <summary>eAVEncCommonRateControlMode values of CODECAPI_AVEncCommonRateControlMode.</summary>
    public enum ERateControlMode : uint
    {
        Cbr = 0,
    }

    private static readonly Guid IidICodecApi =
        new("901db4c7-31ce-41dd-95b0-5d07a6c2e4c0");

    public static readonly Guid AvEncCommonRateControlMode =
        new("1c060207-8353-4edd-9dd0-c91bb432693d");

    public static readonly Guid AvEncCommonMeanBitRate =
        new("f7222374-2144-4815-b550-a37f8e12ee52");

    public static readonly Guid AvEncMPVGOPSize =
        new("95f31b26-95a4-4102-9052-d7ec1dfc123c");

    public static readonly Guid AvEncCommonBufferSize =
        new("0db96574-b6a4-4c8b-8106-3773de0310cd");

    public static readonly Guid AvEncCommonMaxBitRate =
        new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");

    public static readonly Guid AvEncH264CABACEnable =
        new("ee19cf39-87ba-4ae3-91a2-22376faff734");

    public static readonly Guid AvEncMPVDefaultBPictureCount =
        new("8d390aac-dc5c-4200-b57f-814d04ea40c1");

    public static readonly Guid AvLowLatencyMode =
        new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    public static readonly Guid AvEncVideoForceKeyFrame =
        new("398c1b98-8353-475a-9ef2-2c598b71a3f0");

    /// <summary>
    /// True only when the HRESULT is non-negative and a non-zero pointer comes back; a zero
    /// transform pointer returns false without calling QueryInterface.
    /// </summary>
    public static bool TryQuery(nint transformNative, out nint codecApi)
    {
        codecApi = nint.Zero;
        if (transformNative == nint.Zero)
            return false;
        var iid = IidICodecApi;
        var hr = Marshal.QueryInterface(transformNative, in iid, out codecApi);
        return hr >= 0 && codecApi != nint.Zero;
    }

    public static bool TrySetUInt32(nint codecApi, Guid property, uint value)
    {
        if (codecApi == nint.Zero)
            return false;
        // False covers both an unsupported property and a failed SetValue, so callers cannot tell
        // them apart.
        if (!IsSupported(codecApi, property))
            return false;
        var v = new VariantUInt32 { vt = 19, value = value };
        return SetValue(codecApi, ref property, ref v) >= 0;
    }

    public static bool TrySetBool(nint codecApi, Guid property, bool value)
    {
        if (codecApi == nint.Zero)
            return false;
        if (!IsSupported(codecApi, property))
            return false;
        // True is stored as -1, with all 16 bits set, and false as 0, following the VARIANT
        // boolean convention.
        var v = new VariantBool { vt = 11, value = value ? (short)-1 : (short)0 };
        return SetValue(codecApi, ref property, ref v) >= 0;
    }

    public static bool TryGetUInt32(nint codecApi, Guid property, out uint value)
    {
        value = 0;
        if (codecApi == nint.Zero)
            return false;
        // Unlike the setters there is no support check; a failed GetValue returns false with value
        // left at 0.
        var v = new VariantUInt32();
        if (GetValue(codecApi, ref property, ref v) < 0)
            return false;
        // Either of two type tags is accepted, and both copy the same 32-bit slot unchanged; any
        // other tag gives false with value still 0.
        if (v.vt == 19)
        {
            value = v.value;
            return true;
        }

        if (v.vt == 3)
        {
            value = v.value;
            return true;
        }

        return false;
    }

    private static bool IsSupported(nint codecApi, Guid property)
        => IsSupportedNative(codecApi, ref property) >= 0;

    private static int IsSupportedNative(nint codecApi, ref Guid api)
    {
        // Slot indices count from the start of the vtable, so they must match the interface's
        // method order; the delegate type then fixes the native signature used for the call.
        var fn = GetVTableFn(codecApi, 3);
        var del = Marshal.GetDelegateForFunctionPointer<IsSupportedDelegate>(fn);
        return del(codecApi, ref api);
    }

    private static int SetValue(nint codecApi, ref Guid api, ref VariantUInt32 value)
    {
        var fn = GetVTableFn(codecApi, 9);
        var del = Marshal.GetDelegateForFunctionPointer<SetValueUInt32Delegate>(fn);
        return del(codecApi, ref api, ref value);
    }

    private static int SetValue(nint codecApi, ref Guid api, ref VariantBool value)
    {
        var fn = GetVTableFn(codecApi, 9);
        var del = Marshal.GetDelegateForFunctionPointer<SetValueBoolDelegate>(fn);
        return del(codecApi, ref api, ref value);
    }

    private static int GetValue(nint codecApi, ref Guid api, ref VariantUInt32 value)
    {
        var fn = GetVTableFn(codecApi, 8);
        var del = Marshal.GetDelegateForFunctionPointer<GetValueUInt32Delegate>(fn);
        return del(codecApi, ref api, ref value);
    }

    /// <summary>
    /// Reads the vtable pointer stored in the object's first word, then the function pointer at
    /// index times the pointer size; index 9 on x64 reads offset 72.
    /// </summary>
    private static nint GetVTableFn(nint com, int index)
    {
        var vtbl = Marshal.ReadIntPtr(com);
        return Marshal.ReadIntPtr(vtbl, index * nint.Size);
    }

    /// <summary>
    /// Each delegate passes the interface pointer explicitly as its first argument, as COM methods
    /// expect.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int IsSupportedDelegate(nint self, ref Guid api);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetValueUInt32Delegate(nint self, ref Guid api, ref VariantUInt32 value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetValueUInt32Delegate(nint self, ref Guid api, ref VariantUInt32 value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetValueBoolDelegate(nint self, ref Guid api, ref VariantBool value);

    /// <summary>
    /// Covers the VARIANT layout: an 8-byte header and a value area of two pointers, so the
    /// native 16 bytes on x86 (with 4 spare) and 24 bytes on x64.
    /// </summary>
    private struct VariantUInt32
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public uint value;
        public uint padding;
        public nint recordInfo;
    }

    private struct VariantBool
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        /// <summary>
        /// Same 8-byte header and value offset as VariantUInt32, with the boolean in the first 16
        /// bits of the value area.
        /// </summary>
        public short value;
        public ushort pad;
        public uint padding;
        public nint recordInfo;
    }
}
