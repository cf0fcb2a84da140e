using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NorriNia.Core.Consent;

/// <summary>
/// Agent side of the named frame section (<see cref="SecureHostFrameSection"/> layout): creates it
/// with its ACL before <c>securehost.attach</c>, wipes it when the attach ends. SecureHost is the
/// only writer; DesktopHost reads it as the interactive user.
/// </summary>
public sealed class SecureHostFrameSectionOwner : IDisposable
{
    private const uint SectionAllAccess = 0x000F001F;
    private const uint SectionQueryMapRead = 0x0001 | 0x0004;
    private const int SeKernelObject = 6;
    private const uint DaclSecurityInformation = 0x00000004;
    private const uint ProtectedDaclSecurityInformation = 0x80000000;

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private readonly long _capacity;
    private bool _disposed;

    private SecureHostFrameSectionOwner(string name, int slotBytes, MemoryMappedFile mmf, MemoryMappedViewAccessor view, long capacity)
    {
        Name = name;
        SlotBytes = slotBytes;
        _mmf = mmf;
        _view = view;
        _capacity = capacity;
    }

    public string Name { get; }

    public int SlotBytes { get; }

    /// <summary>
    /// Creates <see cref="SecureHostFrameSection.NameForSession"/> for two slots of
    /// <paramref name="slotBytes"/>. The DACL gives SYSTEM full access and the interactive user
    /// read access; without a user SID it is SYSTEM only, and only if
    /// <paramref name="allowSystemOnlyAcl"/>. An existing section of that name is never adopted.
    /// </summary>
    public static SecureHostFrameSectionOwner? TryCreate(
        Guid sessionId,
        int slotBytes,
        SecurityIdentifier? userSid,
        out string reason,
        bool allowSystemOnlyAcl = false)
    {
        reason = string.Empty;
        if (userSid is null && !allowSystemOnlyAcl)
        {
            reason = "no_interactive_user";
            return null;
        }

        var capacity = SecureHostFrameSection.SectionCapacityBytes(slotBytes);
        var name = SecureHostFrameSection.NameForSession(sessionId);
        MemoryMappedFile? mmf = null;
        try
        {
            // CreateNew fails when the name exists, so a section planted by someone else is refused.
            mmf = MemoryMappedFile.CreateNew(name, capacity, MemoryMappedFileAccess.ReadWrite);
            var error = SetSecurityInfo(
                mmf.SafeMemoryMappedFileHandle,
                SeKernelObject,
                DaclSecurityInformation | ProtectedDaclSecurityInformation,
                nint.Zero,
                nint.Zero,
                BuildDacl(userSid),
                nint.Zero);
            if (error != 0)
            {
                reason = "acl_failed:" + error;
                mmf.Dispose();
                return null;
            }

            var view = mmf.CreateViewAccessor(0, capacity, MemoryMappedFileAccess.ReadWrite);
            return new SecureHostFrameSectionOwner(name, slotBytes, mmf, view, capacity);
        }
        catch (Exception ex)
        {
            mmf?.Dispose();
            reason = "create_failed:" + ex.GetType().Name;
            return null;
        }
    }

    /// <summary>Zeroes both slots, headers included.</summary>
    public void Wipe()
    {
        if (_disposed)
        {
            return;
        }

        // 64 KiB chunks keep the buffer small against a 70 MB section.
        var chunk = new byte[64 * 1024];
        for (long offset = 0; offset < _capacity; offset += chunk.Length)
        {
            _view.WriteArray(offset, chunk, 0, (int)Math.Min(chunk.Length, _capacity - offset));
        }

        _view.Flush();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _view.Dispose();
        _mmf.Dispose();
    }

    private static byte[] BuildDacl(SecurityIdentifier? userSid)
    {
        var acl = new RawAcl(GenericAcl.AclRevision, 2);
        acl.InsertAce(0, new CommonAce(
            AceFlags.None,
            AceQualifier.AccessAllowed,
            unchecked((int)SectionAllAccess),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            false,
            null));
        if (userSid is not null)
        {
            acl.InsertAce(1, new CommonAce(
                AceFlags.None,
                AceQualifier.AccessAllowed,
                (int)SectionQueryMapRead,
                userSid,
                false,
                null));
        }

        var binary = new byte[acl.BinaryLength];
        acl.GetBinaryForm(binary, 0);
        return binary;
    }

    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(
        SafeHandle handle,
        int objectType,
        uint securityInfo,
        nint owner,
        nint group,
        byte[] dacl,
        nint sacl);
}
