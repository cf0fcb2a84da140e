using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NorriNia.Core.Consent;

/// <summary>
/// Client-side query for the connected **server** process id (kernel32
/// <c>GetNamedPipeServerProcessId</c>).
/// </summary>
public static class NamedPipeServerProcessId
{
    /// <summary>
    /// Win32 <c>GetNamedPipeServerProcessId</c>. Same lifetime contract as
    /// <see cref="Win32NamedPipeClientProcessIdReader"/>: keep the pipe handle
    /// alive for the duration of the syscall.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle Pipe, out uint ServerProcessId);

    /// <summary>
    /// True syscall success with a nonzero returned process id only.
    /// Returns false if the pipe is not connected or the query fails.
    /// </summary>
    public static bool TryRead(NamedPipeClientStream pipe, out uint processId)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        // Set before any early return so every false result leaves processId at 0.
        processId = 0;
        // A disconnected stream has no peer to query, so false is returned without touching the
        // handle.
        if (!pipe.IsConnected)
        {
            return false;
        }

        // The handle getter can throw InvalidOperationException if the stream state changes after
        // the IsConnected check; that is mapped to false.
        try
        {
            // Accessing SafePipeHandle on a connected client stream is fine;
            // on a pending/never-connected instance it can throw.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out processId))
            {
                processId = 0;
                return false;
            }
        }
        catch (InvalidOperationException)
        {
            processId = 0;
            return false;
        }

        // Id 0 from a successful call is reported as failure, matching the client-side reader.
        return processId != 0;
    }
}
