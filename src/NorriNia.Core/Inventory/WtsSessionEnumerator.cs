/*
 * Lists the user sessions on the local machine through the WTS API. EnumerateActiveSessions
 * fetches the native array of session records and walks it by offset. For each active, connected
 * or disconnected session other than session 0, it calls QuerySessionString for the user and
 * domain names and builds one dictionary per session. Each native buffer is freed with
 * WTSFreeMemory in a finally block: the session array once after the loop, and each name buffer
 * after its own query. Failures return the entries gathered so far, and only cancellation
 * propagates.
 */
using System.Runtime.InteropServices;

namespace NorriNia.Core.Inventory;

/// <summary>
/// Lokale RDP/WTS-Sitzungen (hardware_users.users); leere Liste bei Fehler oder ohne aktive Session.
/// </summary>
internal static class WtsSessionEnumerator
{
    /// <summary>
    /// These are connection-state values used to filter sessions and label them below.
    /// </summary>
    private const int WTSActive = 0;
    private const int WTSConnected = 1;
    private const int WTSDisconnected = 4;
    /// <summary>
    /// This and the next two are information-class ids passed to WTSQuerySessionInformation.
    /// </summary>
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private const int WTSConnectState = 8;

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(
        IntPtr hServer,
        int reserved,
        int version,
        out IntPtr ppSessionInfo,
        out int pCount);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        int wtsInfoClass,
        out IntPtr ppBuffer,
        out int pBytesReturned);

    /// <summary>
    /// This frees buffers returned by the two calls above, and each buffer is released exactly once
    /// in a finally block.
    /// </summary>
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public static List<Dictionary<string, object?>> EnumerateActiveSessions(CancellationToken cancellationToken)
    {
        var users = new List<Dictionary<string, object?>>();
        if (!OperatingSystem.IsWindows())
        {
            return users;
        }

        var pSessions = IntPtr.Zero;
        var count = 0;
        try
        {
            // IntPtr.Zero targets the local server and the version must be 1. A failed call or
            // zero sessions returns the empty list, and the finally block still frees any buffer
            // that was returned.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out pSessions, out count) || count <= 0)
            {
                return users;
            }

            // Records are read by hand: record n starts n * size bytes after pSessions, so record
            // 2 starts at pSessions + 2 * size.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var offset = 0; offset < count; offset++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessions + offset * size);
                if (info.State is not (WTSActive or WTSConnected or WTSDisconnected))
                {
                    continue;
                }

                if (info.SessionId == 0)
                {
                    // Services session — skip for interactive user list
                    continue;
                }

                var userName = QuerySessionString(info.SessionId, WTSUserName);
                var domain = QuerySessionString(info.SessionId, WTSDomainName);
                // A session without a user name is skipped even when it is connected.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var qualified = string.IsNullOrWhiteSpace(domain)
                    ? userName
                    : $"{domain}\\{userName}";

                var accountType = string.IsNullOrWhiteSpace(domain) ||
                    domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    ? "local"
                    : "domain";

                var state = info.State switch
                {
                    WTSActive => "active",
                    WTSConnected => "connected",
                    WTSDisconnected => "disconnected",
                    _ => "unknown"
                };

                users.Add(new Dictionary<string, object?>
                {
                    ["session_id"] = info.SessionId,
                    ["account_name"] = qualified,
                    ["account_type"] = accountType,
                    ["state"] = state
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Optional section — truthful empty list on failure; a cancel still propagates
        }
        finally
        {
            // The array is freed once here whether the loop finished, returned early or threw.
            if (pSessions != IntPtr.Zero)
            {
                WTSFreeMemory(pSessions);
            }
        }

        return users;
    }

    private static string? QuerySessionString(int sessionId, int infoClass)
    {
        var pBuffer = IntPtr.Zero;
        try
        {
            // A failed query, a zero-length result or a null buffer gives null, and the finally
            // block frees any buffer that was returned.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out pBuffer, out var bytes) ||
                bytes <= 0 || pBuffer == IntPtr.Zero)
            {
                return null;
            }

            // The buffer holds a null-terminated UTF-16 string.
            var text = Marshal.PtrToStringUni(pBuffer);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch
        {
            return null;
        }
        finally
        {
            if (pBuffer != IntPtr.Zero)
            {
                WTSFreeMemory(pBuffer);
            }
        }
    }

    /// <summary>
    /// The fields follow the native record's order (id, station-name pointer, state), and that
    /// order fixes the size used for the offsets above. The name pointer is never read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }
}
