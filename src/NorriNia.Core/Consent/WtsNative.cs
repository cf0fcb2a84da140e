using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Terminal-services and token calls of the agent's service: the console user's SID, and starting
/// a helper process with a given token in the console session.
/// </summary>
public static class WtsNative
{
    private const uint NoConsoleSession = 0xFFFFFFFF;
    private const int TokenUser = 1;
    private const int TokenSessionId = 12;
    private const uint MaximumAllowed = 0x02000000;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>SID of the user logged on at the active console; null when nobody is or on failure.</summary>
    public static SecurityIdentifier? TryGetActiveUserSid()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == NoConsoleSession || !WTSQueryUserToken(session, out var token))
        {
            return null;
        }

        try
        {
            // The first call only reports the buffer size the TOKEN_USER structure needs.
            GetTokenInformation(token, TokenUser, nint.Zero, 0, out var needed);
            if (needed <= 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetTokenInformation(token, TokenUser, buffer, needed, out _))
                {
                    return null;
                }

                // TOKEN_USER starts with SID_AND_ATTRIBUTES, whose first field is the SID pointer.
                return new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Starts a helper in the active console session with the token
    /// <paramref name="tokenForSession"/> gives for that session (see
    /// <see cref="CreateProcessAsUser"/>), and closes the token. Null, with a warning, when no session
    /// is attached to the console or the start fails.
    /// </summary>
    internal static LaunchedProcess? TryLaunchInConsoleSession(
        Func<uint, nint> tokenForSession,
        string exePath,
        string arguments,
        string desktop,
        bool userEnvironment,
        ILogger logger,
        string helperName,
        Guid sessionId)
    {
        var console = WTSGetActiveConsoleSessionId();
        if (console == NoConsoleSession)
        {
            logger.LogWarning("{Helper} launch skipped for session_id {SessionId}: no console session.", helperName, sessionId);
            return null;
        }

        nint token = 0;
        try
        {
            token = tokenForSession(console);
            return CreateProcessAsUser(token, exePath, arguments, desktop, userEnvironment);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Helper} launch failed for session_id {SessionId}.", helperName, sessionId);
            return null;
        }
        finally
        {
            if (token != 0)
            {
                CloseHandle(token);
            }
        }
    }

    /// <summary>Primary token of the user logged on in <paramref name="session"/> (needs SYSTEM).</summary>
    internal static nint QueryUserPrimaryToken(uint session)
    {
        if (!WTSQueryUserToken(session, out var userToken))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            return DuplicatePrimary(userToken);
        }
        finally
        {
            CloseHandle(userToken);
        }
    }

    /// <summary>
    /// Primary copy of this process's own token (SYSTEM for the agent's service) moved into
    /// <paramref name="session"/>, so a helper runs as SYSTEM on that session's desktops.
    /// </summary>
    internal static nint DuplicateOwnTokenIntoSession(uint session)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery, out var own))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var primary = DuplicatePrimary(own);
            if (!SetTokenInformation(primary, TokenSessionId, ref session, sizeof(uint)))
            {
                var error = Marshal.GetLastWin32Error();
                CloseHandle(primary);
                throw new Win32Exception(error);
            }

            return primary;
        }
        finally
        {
            CloseHandle(own);
        }
    }

    /// <summary>
    /// Starts <paramref name="exePath"/> with <paramref name="primaryToken"/> on
    /// <paramref name="desktop"/> (e.g. <c>winsta0\default</c>) and ties it to a kill-on-close job,
    /// so the helper cannot outlive the agent. The token stays owned by the caller.
    /// </summary>
    private static LaunchedProcess CreateProcessAsUser(
        nint primaryToken,
        string exePath,
        string arguments,
        string desktop,
        bool userEnvironment)
    {
        var environment = nint.Zero;
        if (userEnvironment && !CreateEnvironmentBlock(out environment, primaryToken, false))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = desktop };
            // The command line repeats the quoted executable as argv[0]; the buffer must be writable.
            var commandLine = new StringBuilder($"\"{exePath}\" {arguments}");
            var flags = CreateNoWindow | (environment != nint.Zero ? CreateUnicodeEnvironment : 0);
            if (!CreateProcessAsUserW(
                    primaryToken,
                    exePath,
                    commandLine,
                    nint.Zero,
                    nint.Zero,
                    false,
                    flags,
                    environment,
                    Path.GetDirectoryName(exePath),
                    ref startup,
                    out var info))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            CloseHandle(info.hThread);
            var launched = new LaunchedProcess(info.hProcess, info.dwProcessId);
            launched.EnableKillOnCloseJob();
            return launched;
        }
        finally
        {
            if (environment != nint.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
        }
    }

    private static nint DuplicatePrimary(nint token)
    {
        if (!DuplicateTokenEx(token, MaximumAllowed, nint.Zero, SecurityImpersonation, TokenPrimary, out var primary))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return primary;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, nint info, int length, out int returnLength);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref uint info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        nint token,
        uint access,
        nint tokenAttributes,
        int impersonationLevel,
        int tokenType,
        out nint newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(
        nint token,
        string applicationName,
        StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref STARTUPINFO startupInfo,
        out PROCESS_INFORMATION processInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
