// Stand-in for the SharpDX.MediaFoundation package (not served here): IMFMediaEventGenerator,
// IMFMediaEvent, IMFAsyncResult and IMFAsyncCallback, as the DesktopHost's async MFT pump uses them.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation;

/// <summary>MediaEventType values raised by an async MFT.</summary>
public enum MediaEventTypes
{
    StreamFormatChanged = 216,
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
    TransformDrainComplete = 603,
    TransformMarker = 604,
    TransformInputStreamStateChanged = 605,
}

[Flags]
public enum AsyncCallbackFlags
{
    None = 0,
}

/// <summary>MFASYNC_CALLBACK_QUEUE_* work queues.</summary>
public enum WorkQueueId
{
    Standard = 1,
}

/// <summary>IMFAsyncCallback, implemented in managed code.</summary>
public interface IAsyncCallback : ICallbackable
{
    AsyncCallbackFlags Flags { get; }

    WorkQueueId WorkQueueId { get; }

    void Invoke(AsyncResult asyncResult);
}

/// <summary>IMFAsyncResult.</summary>
[Guid("ac6b7889-0740-4d51-8619-905994a55cc6")]
public sealed class AsyncResult : ComObject
{
    public AsyncResult(IntPtr nativePointer)
        : base(nativePointer)
    {
    }
}

/// <summary>IMFMediaEvent (slots 33-36 after IMFAttributes).</summary>
[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public sealed unsafe class MediaEvent : MediaAttributes
{
    public MediaEvent(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public MediaEventTypes TypeInfo
    {
        get
        {
            int value;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)MfNative.Slot(NativePointer, 33))(NativePointer, &value));
            return (MediaEventTypes)value;
        }
    }

    public Result Status
    {
        get
        {
            int value;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)MfNative.Slot(NativePointer, 35))(NativePointer, &value));
            return value;
        }
    }

    /// <summary>The event value; the events read here carry plain integers, which need no clearing.</summary>
    public Win32.Variant Value
    {
        get
        {
            Win32.Variant value = default;
            Check(((delegate* unmanaged[Stdcall]<IntPtr, Win32.Variant*, int>)MfNative.Slot(NativePointer, 36))(NativePointer, &value));
            return value;
        }
    }
}

/// <summary>IMFMediaEventGenerator.</summary>
[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public sealed unsafe class MediaEventGenerator : ComObject
{
    public MediaEventGenerator(IntPtr nativePointer)
        : base(nativePointer)
    {
    }

    public void BeginGetEvent(IAsyncCallback callback, object? state)
    {
        // The state object is not passed through; the callers here keep their state themselves.
        var native = NativeAsyncCallback.Create(callback);
        try
        {
            Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, int>)MfNative.Slot(NativePointer, 4))(NativePointer, native, IntPtr.Zero));
        }
        finally
        {
            Marshal.Release(native);
        }
    }

    public MediaEvent EndGetEvent(AsyncResult result)
    {
        IntPtr evt;
        Check(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)MfNative.Slot(NativePointer, 5))(NativePointer, result.NativePointer, &evt));
        return new MediaEvent(evt);
    }

    private static void Check(int hr) => ((Result)hr).CheckError();
}

/// <summary>A native IMFAsyncCallback object forwarding to a managed <see cref="IAsyncCallback"/>.</summary>
internal static unsafe class NativeAsyncCallback
{
    private static readonly Guid IidUnknown = new("00000000-0000-0000-c000-000000000046");
    private static readonly Guid IidAsyncCallback = new("a27003cf-2354-4f2a-8d6a-ab7cff15437e");
    private static readonly IntPtr* Vtbl = CreateVtbl();

    private struct Native
    {
        public IntPtr* Vtbl;
        public IntPtr Handle;
        public int RefCount;
    }

    /// <summary>Returns the object with one reference owned by the caller.</summary>
    public static IntPtr Create(IAsyncCallback callback)
    {
        var native = (Native*)NativeMemory.Alloc((nuint)sizeof(Native));
        native->Vtbl = Vtbl;
        native->Handle = GCHandle.ToIntPtr(GCHandle.Alloc(callback));
        native->RefCount = 1;
        return (IntPtr)native;
    }

    private static IntPtr* CreateVtbl()
    {
        var vtbl = (IntPtr*)NativeMemory.Alloc((nuint)(5 * sizeof(IntPtr)));
        vtbl[0] = (IntPtr)(delegate* unmanaged[Stdcall]<Native*, Guid*, IntPtr*, int>)&QueryInterface;
        vtbl[1] = (IntPtr)(delegate* unmanaged[Stdcall]<Native*, uint>)&AddRef;
        vtbl[2] = (IntPtr)(delegate* unmanaged[Stdcall]<Native*, uint>)&Release;
        vtbl[3] = (IntPtr)(delegate* unmanaged[Stdcall]<Native*, int*, int*, int>)&GetParameters;
        vtbl[4] = (IntPtr)(delegate* unmanaged[Stdcall]<Native*, IntPtr, int>)&Invoke;
        return vtbl;
    }

    private static IAsyncCallback Target(Native* self) => (IAsyncCallback)GCHandle.FromIntPtr(self->Handle).Target!;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int QueryInterface(Native* self, Guid* iid, IntPtr* result)
    {
        if (*iid == IidUnknown || *iid == IidAsyncCallback)
        {
            Interlocked.Increment(ref self->RefCount);
            *result = (IntPtr)self;
            return 0;
        }

        *result = IntPtr.Zero;
        return unchecked((int)0x80004002); // E_NOINTERFACE
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static uint AddRef(Native* self) => (uint)Interlocked.Increment(ref self->RefCount);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static uint Release(Native* self)
    {
        var count = Interlocked.Decrement(ref self->RefCount);
        if (count == 0)
        {
            GCHandle.FromIntPtr(self->Handle).Free();
            NativeMemory.Free(self);
        }

        return (uint)count;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetParameters(Native* self, int* flags, int* queue)
    {
        var target = Target(self);
        *flags = (int)target.Flags;
        *queue = (int)target.WorkQueueId;
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int Invoke(Native* self, IntPtr asyncResult)
    {
        try
        {
            // The result stays owned by Media Foundation; the wrapper only borrows it for the call,
            // as the callers end the event inside Invoke and never dispose the wrapper.
            Target(self).Invoke(new AsyncResult(asyncResult));
            return 0;
        }
        catch (Exception ex)
        {
            return ex.HResult;
        }
    }
}
