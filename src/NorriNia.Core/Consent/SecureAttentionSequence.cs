using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace NorriNia.Core.Consent;

/// <summary>
/// Вызов <c>sas!SendSAS</c>. <c>asUser=FALSE</c> — политика должна разрешать software SAS;
/// иначе SendSAS молча не действует.
/// </summary>
public static class SecureAttentionSequence
{
    /// <summary>
    /// Exceptions here surface at call time, so a missing sas.dll is caught in
    /// TrySendToCurrentSession rather than at type load.
    /// </summary>
    [DllImport("sas.dll", SetLastError = false, ExactSpelling = true)]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    /// <summary>Best-effort: при отсутствии sas.dll или точки входа пишет WARN и возвращает false.</summary>
    public static bool TrySendToCurrentSession(ILogger logger)
    {
        try
        {
            // A true result only means the call returned; without the policy bit the sequence is
            // silently ignored.
            SendSAS(false);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            logger.LogWarning("SendSAS unavailable ex={ExType}.", ex.GetType().Name);
            return false;
        }
    }
}
