using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NorriNia.Core.Jobs;

/// <summary>
/// Reboot and shutdown through the Windows API: SE_SHUTDOWN_NAME is enabled on the process token,
/// then InitiateSystemShutdownEx schedules the shutdown with the request's delay, message and
/// force flag.
/// </summary>
public sealed class NativeSystemPowerOperations : ISystemPowerOperations
{
    private const string SeShutdownName = "SeShutdownPrivilege";
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    // SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED
    private const uint ShutdownReasonPlannedOther = 0x80000000;

    public bool TryEnableShutdownPrivilege(out string errorCode, out string errorMessage)
    {
        errorCode = string.Empty;
        errorMessage = string.Empty;
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            return Failed("privilege_unavailable", "OpenProcessToken", out errorCode, out errorMessage);
        }

        try
        {
            if (!LookupPrivilegeValue(null, SeShutdownName, out var luid))
            {
                return Failed("privilege_unavailable", "LookupPrivilegeValue", out errorCode, out errorMessage);
            }

            var privileges = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Privileges = new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = SE_PRIVILEGE_ENABLED }
            };
            // AdjustTokenPrivileges succeeds even when the privilege is not held; the last error
            // tells that case apart.
            if (!AdjustTokenPrivileges(token, false, ref privileges, 0, nint.Zero, nint.Zero)
                || Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
            {
                return Failed("privilege_unavailable", "AdjustTokenPrivileges", out errorCode, out errorMessage);
            }

            return true;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    public bool TryInitiateSystemShutdown(SystemPowerRequest request, out string errorCode, out string errorMessage)
    {
        errorCode = string.Empty;
        errorMessage = string.Empty;
        if (!InitiateSystemShutdownEx(
                null,
                request.Message,
                (uint)request.DelaySeconds,
                request.ForceAppsClosed,
                request.RebootAfterShutdown,
                ShutdownReasonPlannedOther))
        {
            return Failed("shutdown_failed", "InitiateSystemShutdownEx", out errorCode, out errorMessage);
        }

        return true;
    }

    private static bool Failed(string code, string api, out string errorCode, out string errorMessage)
    {
        var error = Marshal.GetLastWin32Error();
        errorCode = code;
        errorMessage = $"{api} failed: {new Win32Exception(error).Message} ({error}).";
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID_AND_ATTRIBUTES
    {
        public LUID Luid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID_AND_ATTRIBUTES Privileges;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        nint tokenHandle,
        bool disableAllPrivileges,
        ref TOKEN_PRIVILEGES newState,
        uint bufferLength,
        nint previousState,
        nint returnLength);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool InitiateSystemShutdownEx(
        string? machineName,
        string? message,
        uint timeout,
        bool forceAppsClosed,
        bool rebootAfterShutdown,
        uint reason);
}
