/*
 * Makes sure the machine-wide SoftwareSASGeneration DWORD has its services bit set. The key is
 * created if it is missing, and the bit is OR-ed into any existing value so other bits are kept.
 * TryEnableForServices writes only when the value changes, logging the old and new values as a
 * warning. It returns true whether or not a write was needed. Access, security and IO errors are
 * logged by exception type and return false.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorriNia.Core.Consent;

/// <summary>
/// Управление DWORD <c>HKLM\...\Policies\System\SoftwareSASGeneration</c>.
/// Бит <c>0x1</c> разрешает генерацию SAS службами; остальные биты сохраняются.
/// </summary>
public sealed class NativeSecureAttentionSequencePolicy : ISecureAttentionSequencePolicy
{
    internal const string PolicyKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    internal const string PolicyValueName = "SoftwareSASGeneration";

    /// <summary>Services may generate SAS (Ctrl+Alt+Del).</summary>
    internal const int ServicesBit = 0x1;

    private readonly ILogger _logger;

    public NativeSecureAttentionSequencePolicy(ILogger<NativeSecureAttentionSequencePolicy> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool TryEnableForServices()
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(PolicyKeyPath, writable: true);
            // A missing value, or one that is not stored as an int, counts as 0. For example, 2
            // becomes 3, and 1 stays 1 with no write.
            var current = key.GetValue(PolicyValueName) is int value ? value : 0;
            var desired = WithServicesBit(current);
            if (desired != current)
            {
                key.SetValue(PolicyValueName, desired, RegistryValueKind.DWord);
                _logger.LogWarning(
                    "SoftwareSASGeneration updated {Old} -> {New} so software may send Ctrl+Alt+Del.",
                    current,
                    desired);
            }

            return true;
        }
        catch (Exception ex) when (ex is System.UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            _logger.LogWarning(
                "SoftwareSASGeneration policy update failed ex={ExType}.",
                ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Sets the services bit, preserving existing bits.</summary>
    internal static int WithServicesBit(int current) => current | ServicesBit;
}
