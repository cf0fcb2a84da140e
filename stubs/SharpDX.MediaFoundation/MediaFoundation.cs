// Stand-in for the SharpDX.MediaFoundation package (not served here): the members the DesktopHost's
// hardware H.264 encoder calls, as thin wrappers over the Media Foundation COM interfaces of
// mfplat.dll (vtable slots as in mfobjects.h / mftransform.h). Off Windows, MediaManager.Startup
// throws (mfplat.dll cannot load), so the encoder factory falls back to FFmpeg.
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>MFStartup / MFShutdown.</summary>
public static class MediaManager
{
    private const int MfVersion = 0x00020070;

    public static void Startup(bool fullStartup) =>
        ((Result)MfNative.MFStartup(MfVersion, fullStartup ? 0 : 1)).CheckError();

    public static void Shutdown() => ((Result)MfNative.MFShutdown()).CheckError();
}

/// <summary>MFCreateSample / MFCreateMemoryBuffer.</summary>
public static class MediaFactory
{
    public static Sample CreateSample()
    {
        ((Result)MfNative.MFCreateSample(out var sample)).CheckError();
        return new Sample(sample);
    }

    public static MediaBuffer CreateMemoryBuffer(int maxLength)
    {
        ((Result)MfNative.MFCreateMemoryBuffer(maxLength, out var buffer)).CheckError();
        return new MediaBuffer(buffer);
    }
}

internal static class MfNative
{
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateSample(out IntPtr sample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMemoryBuffer(int maxLength, out IntPtr buffer);

    /// <summary>The function in a COM object's vtable slot.</summary>
    public static unsafe void* Slot(IntPtr comObject, int slot) => (*(void***)comObject)[slot];
}

public static class VideoFormatGuids
{
    /// <summary>The FourCC-based subtype GUID {fourcc-0000-0010-8000-00AA00389B71}.</summary>
    public static Guid FromFourCC(Multimedia.FourCC fourCC) =>
        new((int)(uint)fourCC, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>A typed attribute key.</summary>
public sealed class MediaAttributeKey<T>
{
    public MediaAttributeKey(Guid guid)
    {
        Guid = guid;
    }

    public Guid Guid { get; }
}

public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey<Guid> MajorType = new(new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"));
    public static readonly MediaAttributeKey<Guid> Subtype = new(new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5"));
    public static readonly MediaAttributeKey<int> AvgBitrate = new(new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e"));
    public static readonly MediaAttributeKey<int> InterlaceMode = new(new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"));
    public static readonly MediaAttributeKey<int> Mpeg2Profile = new(new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036"));
    public static readonly MediaAttributeKey<int> Mpeg2Level = new(new Guid("96f66574-11c5-4015-8666-bff516436da7"));
    public static readonly MediaAttributeKey<long> FrameSize = new(new Guid("1652c33d-d6b2-4012-b834-72030849a37d"));
    public static readonly MediaAttributeKey<long> FrameRate = new(new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"));
}

/// <summary>IMFAttributes (slots 3-32).</summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class MediaAttributes : ComObject
{
    private const int MfAttributeUInt32 = 19;
    private const int MfAttributeUInt64 = 21;
    private const int MfAttributeGuid = 72;

    public MediaAttributes(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    /// <summary>Reads a UINT32, UINT64 or GUID attribute as an object.</summary>
    public object Get(Guid guidKey)
    {
        int type;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int*, int>)MfNative.Slot(NativePointer, 4))(NativePointer, &guidKey, &type)).CheckError();
        // Only UINT32, UINT64 and GUID attributes are read here; any other type throws
        // NotImplemented. SharpDX also returns doubles, strings and blobs.
        return type switch
        {
            MfAttributeUInt32 => (uint)Get(new MediaAttributeKey<int>(guidKey)),
            MfAttributeUInt64 => (ulong)Get(new MediaAttributeKey<long>(guidKey)),
            MfAttributeGuid => Get(new MediaAttributeKey<Guid>(guidKey)),
            _ => throw new SharpDXException(Result.NotImplemented),
        };
    }

    public void Set<T>(Guid guidKey, T value) => Set(new MediaAttributeKey<T>(guidKey), value);

    public T Get<T>(MediaAttributeKey<T> key)
    {
        var guid = key.Guid;
        object value;
        if (typeof(T) == typeof(Guid))
        {
            Guid g;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)MfNative.Slot(NativePointer, 10))(NativePointer, &guid, &g));
            value = g;
        }
        else if (typeof(T) == typeof(long))
        {
            long l;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, long*, int>)MfNative.Slot(NativePointer, 8))(NativePointer, &guid, &l));
            value = l;
        }
        else
        {
            int i;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int*, int>)MfNative.Slot(NativePointer, 7))(NativePointer, &guid, &i));
            value = i;
        }

        return (T)value;
    }

    public void Set<T>(MediaAttributeKey<T> key, T value)
    {
        var guid = key.Guid;
        switch (value)
        {
            case Guid g:
                Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)MfNative.Slot(NativePointer, 24))(NativePointer, &guid, &g));
                break;
            case long l:
                Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, long, int>)MfNative.Slot(NativePointer, 22))(NativePointer, &guid, l));
                break;
            default:
                // Any value that is not a Guid or long is written as a UINT32 through
                // Convert.ToInt32; SharpDX writes doubles, strings and blobs with their own
                // setters.
                Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, int, int>)MfNative.Slot(NativePointer, 21))(NativePointer, &guid, Convert.ToInt32(value)));
                break;
        }
    }

    internal static void Check(int hr) => ((Result)hr).CheckError();
}

/// <summary>IMFMediaType.</summary>
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public sealed class MediaType : MediaAttributes
{
    public MediaType()
        : base(Create())
    {
    }

    public MediaType(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IntPtr mediaType);

    private static IntPtr Create()
    {
        Check(MFCreateMediaType(out var mediaType));
        return mediaType;
    }
}

/// <summary>IMFActivate (slots 33-35 after IMFAttributes).</summary>
[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public sealed unsafe class Activate : MediaAttributes
{
    public Activate(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public T ActivateObject<T>()
        where T : ComObject
    {
        var iid = typeof(T).GUID;
        IntPtr obj;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)MfNative.Slot(NativePointer, 33))(NativePointer, &iid, &obj));
        return (T)Activator.CreateInstance(typeof(T), obj)!;
    }
}
