using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorriNia.SecureHost.Ipc;

/// <summary>ACL of the per-session SecureHost pipe.</summary>
public static class SecureHostPipeAcl
{
    /// <summary>
    /// SecureHost runs as SYSTEM, so only SYSTEM and the built-in Administrators get the pipe;
    /// NETWORK is denied outright. Users get nothing, unlike the DesktopHost and consent pipes.
    /// </summary>
    public static PipeSecurity Build()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return acl;
    }
}
