using System.Security.Principal;

namespace NorriNia.Core.Consent;

/// <summary>Rules for a console with nobody logged on (unattended access).</summary>
public static class UnattendedConsoleSession
{
    /// <summary>
    /// A SYSTEM-only ACL is allowed only when no interactive user is logged on and unattended
    /// access is enabled; with a user present the user's SID must be in the ACL instead.
    /// </summary>
    public static bool AllowSystemOnlyAcl(SecurityIdentifier? userSid, IUnattendedAccessPolicy policy) =>
        userSid is null && policy.IsEnabled;
}
