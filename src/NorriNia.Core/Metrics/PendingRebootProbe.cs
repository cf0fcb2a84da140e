/*
 * Reports a pending Windows restart by checking three registry locations in order and returning
 * true at the first hit. The three are the Windows Update RebootRequired key, the Component Based
 * Servicing RebootPending key, and PendingFileRenameOperations under Session Manager. No hit, a
 * non-Windows system or any registry exception gives false.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NorriNia.Core.Metrics;

/// <summary>Windows pending reboot signal for <see cref="NorriNia.Contracts.Wss.MonitoringBatchHealthPayload.PendingReboot"/>.</summary>
public static class PendingRebootProbe
{
    [SupportedOSPlatform("windows")]
    public static bool IsPendingReboot()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            // The key's existence alone counts; its values are not read.
            using var wua = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (wua != null)
                return true;

            using var cbs = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (cbs != null)
                return true;

            using var session = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");
            // The value must be a multi-string with at least one entry; any other type or an empty
            // array does not count.
            if (session?.GetValue("PendingFileRenameOperations") is string[] renames && renames.Length > 0)
                return true;
        }
        catch
        {
            // Non-fatal
        }

        return false;
    }
}
