using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorriNia.Core.Consent;

/// <summary>
/// Service end of the consent prompt: the per-session pipe that the Consent app connects to.
/// </summary>
public sealed class ConsentPromptService
{
    /// <summary>
    /// ACL for a per-session pipe: NETWORK denied, SYSTEM full control, and read/write for the
    /// interactive user's SID (lab mode adds BUILTIN\Users). With no user SID and no lab mode the
    /// pipe is refused, unless the caller allows a SYSTEM-only ACL for an unattended console.
    /// </summary>
    public static bool TryBuildPipeSecurity(
        SecurityIdentifier? userSid,
        bool lab,
        out PipeSecurity pipeSecurity,
        out string refusal,
        bool allowSystemOnlyAcl = false)
    {
        pipeSecurity = new PipeSecurity();
        refusal = string.Empty;
        if (userSid is null && !lab && !allowSystemOnlyAcl)
        {
            refusal = "no interactive user session";
            return false;
        }

        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        if (userSid is not null)
        {
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                userSid,
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }

        if (lab)
        {
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
        }

        return true;
    }
}
