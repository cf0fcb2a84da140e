// Stand-in for the SharpDX.MediaFoundation package (not served here): IMFTransform, IMFSample and
// IMFMediaBuffer, the members the DesktopHost's hardware H.264 encoder calls.
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE.</summary>
public enum TMessageType
{
    CommandFlush = 0,
    CommandDrain = 1,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct TOutputStreamInformation
{
    public int DwFlags;
    public int CbSize;
    public int CbAlignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER: the sample is an IMFSample pointer, the events an IMFCollection pointer.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct TOutputDataBuffer
{
    public int DwStreamID;
    public IntPtr PSample;
    public int DwStatus;
    public IntPtr PEvents;
}

/// <summary>IMFTransform.</summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public sealed unsafe class Transform : ComObject
{
    public Transform(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public MediaAttributes Attributes
    {
        get
        {
            IntPtr attributes;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)MfNative.Slot(NativePointer, 8))(NativePointer, &attributes));
            return new MediaAttributes(attributes);
        }
    }

    public void GetOutputStreamInfo(int outputStreamID, out TOutputStreamInformation info)
    {
        TOutputStreamInformation value;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, TOutputStreamInformation*, int>)MfNative.Slot(NativePointer, 7))(NativePointer, outputStreamID, &value));
        info = value;
    }

    /// <summary>Throws (MF_E_NO_MORE_TYPES) past the end of the list.</summary>
    public void GetInputAvailableType(int inputStreamID, int typeIndex, out MediaType type)
    {
        IntPtr value;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, int, IntPtr*, int>)MfNative.Slot(NativePointer, 13))(NativePointer, inputStreamID, typeIndex, &value));
        type = new MediaType(value);
    }

    public void SetInputType(int inputStreamID, MediaType type, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)MfNative.Slot(NativePointer, 15))(NativePointer, inputStreamID, type.NativePointer, flags));

    public void SetOutputType(int outputStreamID, MediaType type, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)MfNative.Slot(NativePointer, 16))(NativePointer, outputStreamID, type.NativePointer, flags));

    public void ProcessMessage(TMessageType message, IntPtr param) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, TMessageType, IntPtr, int>)MfNative.Slot(NativePointer, 23))(NativePointer, message, param));

    public void ProcessInput(int inputStreamID, Sample sample, int flags) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)MfNative.Slot(NativePointer, 24))(NativePointer, inputStreamID, sample.NativePointer, flags));

    /// <summary>
    /// Pulls one output sample. Returns the HRESULT rather than throwing, because
    /// MF_E_TRANSFORM_NEED_MORE_INPUT and MF_E_TRANSFORM_STREAM_CHANGE are part of the normal flow.
    /// </summary>
    public Result ProcessOutput(int flags, ref TOutputDataBuffer outputSample, out int status)
    {
        int value;
        fixed (TOutputDataBuffer* buffer = &outputSample)
        {
            var hr = ((delegate* unmanaged[Stdcall]<IntPtr, int, int, TOutputDataBuffer*, int*, int>)MfNative.Slot(NativePointer, 25))(NativePointer, flags, 1, buffer, &value);
            status = value;
            return hr;
        }
    }

    private static void Check(int hr) => ((Result)hr).CheckError();
}

/// <summary>IMFSample (slots 33-46 after IMFAttributes).</summary>
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public sealed unsafe class Sample : MediaAttributes
{
    public Sample(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public long SampleTime
    {
        get
        {
            long value;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, long*, int>)MfNative.Slot(NativePointer, 35))(NativePointer, &value));
            return value;
        }

        set => Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)MfNative.Slot(NativePointer, 36))(NativePointer, value));
    }

    public long SampleDuration
    {
        get
        {
            long value;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, long*, int>)MfNative.Slot(NativePointer, 37))(NativePointer, &value));
            return value;
        }

        set => Check(((delegate* unmanaged[Stdcall]<IntPtr, long, int>)MfNative.Slot(NativePointer, 38))(NativePointer, value));
    }

    public MediaBuffer ConvertToContiguousBuffer()
    {
        IntPtr buffer;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)MfNative.Slot(NativePointer, 41))(NativePointer, &buffer));
        return new MediaBuffer(buffer);
    }

    public void AddBuffer(MediaBuffer buffer) =>
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)MfNative.Slot(NativePointer, 42))(NativePointer, buffer.NativePointer));
}

/// <summary>IMFMediaBuffer.</summary>
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public sealed unsafe class MediaBuffer : ComObject
{
    public MediaBuffer(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public int CurrentLength
    {
        get
        {
            int value;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)MfNative.Slot(NativePointer, 5))(NativePointer, &value));
            return value;
        }

        set => Check(((delegate* unmanaged[Stdcall]<IntPtr, int, int>)MfNative.Slot(NativePointer, 6))(NativePointer, value));
    }

    public IntPtr Lock(out int maxLength, out int currentLength)
    {
        IntPtr data;
        int max;
        int current;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int*, int*, int>)MfNative.Slot(NativePointer, 3))(NativePointer, &data, &max, &current));
        maxLength = max;
        currentLength = current;
        return data;
    }

    public void Unlock() => Check(((delegate* unmanaged[Stdcall]<IntPtr, int>)MfNative.Slot(NativePointer, 4))(NativePointer));

    private static void Check(int hr) => ((Result)hr).CheckError();
}
