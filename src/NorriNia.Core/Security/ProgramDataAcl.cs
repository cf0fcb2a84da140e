using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorriNia.Core.Security;

/// <summary>
/// Access rules for the agent's folders under ProgramData.
/// </summary>
public static class ProgramDataAcl
{
    /// <summary>
    /// Replaces the directory's DACL with full control for SYSTEM and Administrators only,
    /// inherited by its files and subfolders, and stops inheritance from the parent.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void RestrictDirectory(string directoryPath)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        new DirectoryInfo(directoryPath).SetAccessControl(security);
    }
}
