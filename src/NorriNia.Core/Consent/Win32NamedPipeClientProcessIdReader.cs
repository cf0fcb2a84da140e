using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorriNia.Core.Consent;

/// <summary>
/// Reads the connected client process id from a
/// <see cref="NamedPipeServerStream"/>'s safe handle via the kernel32
/// <c>GetNamedPipeClientProcessId</c> export. This identifies the peer process
/// only; it is NOT an Authenticode / cryptographic signature check.
/// </summary>
public sealed class Win32NamedPipeClientProcessIdReader : INamedPipeClientProcessIdReader
{
    /// <summary>
    /// Win32 <c>GetNamedPipeClientProcessId</c>. Callers keep the pipe handle
    /// alive for the entire duration of this call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle Pipe, out uint ClientProcessId);

    /// <summary>
    /// True on syscall success with a nonzero returned process id, and only that:
    /// <c>processId</c> is 0 after a Win32 failure, and false is also returned
    /// when a successful call reports id 0.
    /// </summary>
    internal static bool TryGetClientProcessId(SafePipeHandle pipeHandle, out uint processId)
    {
        // On Win32 failure the out value is not relied on, so it is forced to 0 before returning
        // false.
        if (!GetNamedPipeClientProcessId(pipeHandle, out processId))
        {
            processId = 0;
            return false;
        }
        // A successful call reporting id 0 is treated as failure so callers never match a peer
        // against process id 0.
        if (processId == 0)
        {
            return false;
        }
        return true;
    }

    /// <inheritdoc/>
    public bool TryRead(NamedPipeServerStream pipe, out uint processId)
    {
        // Null is rejected here rather than surfacing as a fault inside the native call.
        ArgumentNullException.ThrowIfNull(pipe);
        return TryGetClientProcessId(pipe.SafePipeHandle, out processId);
    }
}
