/*
 * Validates the attachment list of a support-ticket request and, in the full check, reads each
 * file's bytes. ValidateAndRead first resolves a per-request folder: it is the user's LocalAppData
 * (taken from the SID's registry profile path or from the process's own folder), then
 * NorriNia\SupportTickets, then the normalized client request id. For each attachment it checks
 * the kind, filename, extension, per-kind count and size, and confines the path to a direct child
 * of that folder. It then opens the file, re-checks the handle's final path, reads exactly the
 * declared length and compares a SHA-256 hash. ValidateMetadataOnly applies the same metadata
 * rules without disk access. Both return null on success or "validation_error" at the first
 * failure.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using NorriNia.Contracts.Ipc;
using NorriNia.Contracts.Rest;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace NorriNia.Core.SupportTickets;

/// <summary>
/// Server-side validation for helper support-ticket attachments (absolute paths +
/// SHA-256 + kind/extension/size). Bytes are read once under the exact validated path.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SupportTicketAttachmentPathValidator
{
    /// <summary>
    /// Win32 call that reports the path of an already opened handle after links are resolved. A
    /// return value larger than the buffer means the buffer was too small.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandleW(
        SafeFileHandle hFile,
        StringBuilder lpszFilePath,
        int cchFilePath,
        int dwFlags);

    /// <summary>
    /// Zero asks for the normalized path with a drive-letter volume name.
    /// </summary>
    private const int FinalPathFlagsNone = 0;
    /// <summary>
    /// Buffer size in characters, enough for the longest extended-length path plus its terminator.
    /// </summary>
    private const int MaxFinalPathChars = 32768;

    private const string ValidationErrorStatus = "validation_error";
    private const string ScreenshotKind = "screenshot";
    /// <summary>
    /// Caps non-screenshot files. Together with the single allowed screenshot, this bounds a list
    /// to four entries.
    /// </summary>
    private const int MaxFiles = 3;
    private const int MaxTotalAttachments = 4;
    /// <summary>
    /// Both per-kind caps are 10 MiB, while the total is 25 MiB. Three full-size files (30 MiB)
    /// pass each per-file check but fail the aggregate.
    /// </summary>
    private const long MaxScreenshotBytes = 10485760L;
    private const long MaxFileBytes = 10485760L;
    private const long MaxAggregateBytes = 26214400L;

    /// <summary>
    /// Filename holds the normalized declared name, SizeBytes the number of bytes actually read,
    /// and ContentSha256 the lowercase hex hash computed from Bytes.
    /// </summary>
    public sealed record ValidatedAttachment(
        string Kind,
        string AbsolutePath,
        string Filename,
        long SizeBytes,
        string ContentSha256,
        byte[] Bytes);

    /// <summary>
    /// Validate paths + reads. Returns null when valid; otherwise a terminal status string.
    /// </summary>
    public static string? ValidateAndRead(
        string? clientRequestId,
        IReadOnlyList<SupportTicketIpcAttachment>? attachments,
        SecurityIdentifier? interactiveUserSid,
        out IReadOnlyList<ValidatedAttachment> validated)
    {
        // Assigned before any return, so callers see an empty list on every failure path; the real
        // list is published only after every attachment passes.
        validated = Array.Empty<ValidatedAttachment>();
        // No attachments is a success with nothing to read.
        if (attachments is null || attachments.Count == 0)
            return null;

        if (!TryResolveExpectedRoot(clientRequestId, interactiveUserSid, out var expectedRoot, out var rootFailure))
            return rootFailure;

        var list = new List<ValidatedAttachment>(attachments.Count);
        var screenshotCount = 0;
        var fileCount = 0;
        long runningTotal = 0;

        // Cheap metadata checks run before any file is opened. The loop stops at the first bad
        // entry.
        foreach (var att in attachments)
        {
            if (att is null)
                return ValidationErrorStatus;
            if (!SupportTicketAttachmentKinds.IsValid(att.Kind))
                return ValidationErrorStatus;

            var normalizedName = NormalizeFilename(att.Filename);
            if (string.IsNullOrWhiteSpace(normalizedName) || normalizedName.Length > 255)
                return ValidationErrorStatus;

            if (string.IsNullOrWhiteSpace(att.Path) || string.IsNullOrWhiteSpace(att.ContentSha256)
                || att.SizeBytes <= 0)
                return ValidationErrorStatus;

            // The path must be absolute, free of "..", and name a file directly inside the request
            // folder, not in a subfolder.
            if (!TryValidatePathUnderRoot(att.Path, expectedRoot, out var fullPath))
                return ValidationErrorStatus;

            // The on-disk name must equal the declared name after both are normalized, ignoring
            // case. For example, "shot.png" matches a path ending in "Shot.PNG".
            var filenameFromPath = Path.GetFileName(fullPath);
            var normalizedFromPath = NormalizeFilename(filenameFromPath);
            if (string.IsNullOrWhiteSpace(normalizedFromPath)
                || !string.Equals(normalizedFromPath, normalizedName, StringComparison.OrdinalIgnoreCase))
                return ValidationErrorStatus;

            // The extension is taken from the path, and the declared name's extension must agree
            // after NormalizeExtension.
            var ext = Path.GetExtension(filenameFromPath);
            var fnExt = Path.GetExtension(normalizedName);
            if (!string.Equals(
                    SupportTicketAttachmentExtensions.NormalizeExtension(ext),
                    SupportTicketAttachmentExtensions.NormalizeExtension(fnExt),
                    StringComparison.OrdinalIgnoreCase))
                return ValidationErrorStatus;

            // At most one screenshot is allowed; every other kind counts toward MaxFiles and uses
            // the file extension list.
            if (string.Equals(att.Kind, ScreenshotKind, StringComparison.Ordinal))
            {
                screenshotCount++;
                if (screenshotCount > 1)
                    return ValidationErrorStatus;
                if (!SupportTicketAttachmentExtensions.IsAllowedScreenshotExtension(ext))
                    return ValidationErrorStatus;
            }
            else
            {
                fileCount++;
                if (fileCount > MaxFiles)
                    return ValidationErrorStatus;
                if (!SupportTicketAttachmentExtensions.IsAllowedFileExtension(ext))
                    return ValidationErrorStatus;
            }

            var maxForKind = string.Equals(
                                 att.Kind, ScreenshotKind, StringComparison.Ordinal)
                ? MaxScreenshotBytes
                : MaxFileBytes;

            if (att.SizeBytes > maxForKind)
                return ValidationErrorStatus;

            byte[] bytes;
            try
            {
                // Any exception from opening or reading becomes a validation error instead of
                // propagating.
                if (!TryOpenVerifyAndRead(fullPath, expectedRoot, att.SizeBytes, maxForKind, out bytes))
                    return ValidationErrorStatus;
            }
            catch
            {
                return ValidationErrorStatus;
            }

            // The total uses bytes actually read and is checked after each read. For example, 10 +
            // 10 + 6 MiB fails on the third file.
            runningTotal += bytes.Length;
            if (runningTotal > MaxAggregateBytes)
                return ValidationErrorStatus;

            // The declared hash is trimmed and lowercased so hex in either case compares against
            // the computed lowercase value.
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var declared = att.ContentSha256.Trim().ToLowerInvariant();
            if (!string.Equals(sha, declared, StringComparison.Ordinal) || declared.Length != 64)
                return ValidationErrorStatus;

            list.Add(new ValidatedAttachment(att.Kind, fullPath, normalizedName, bytes.Length, sha, bytes));
        }

        validated = list;
        return null;
    }

    /// <summary>
    /// Metadata only (no filesystem IO). Requires absolute
    /// well-formed payload paths and non-empty required metadata fields.
    /// </summary>
    public static string? ValidateMetadataOnly(IReadOnlyList<SupportTicketIpcAttachment>? attachments)
    {
        if (attachments is null || attachments.Count == 0)
            return null;
        // Only this method enforces the total-entry cap directly.
        if (attachments.Count > MaxTotalAttachments)
            return ValidationErrorStatus;

        var screenshotCount = 0;
        var fileCount = 0;
        long runningTotal = 0;
        foreach (var att in attachments)
        {
            if (att is null || !SupportTicketAttachmentKinds.IsValid(att.Kind)
                || string.IsNullOrWhiteSpace(att.Path)
                || string.IsNullOrWhiteSpace(att.Filename)
                || string.IsNullOrWhiteSpace(att.ContentSha256)
                || att.SizeBytes <= 0)
                return ValidationErrorStatus;

            // Any "..", even inside a name like "a..b.png", rejects the path, as does a relative
            // path.
            if (att.Path.Contains("..", StringComparison.Ordinal) || !Path.IsPathRooted(att.Path))
                return ValidationErrorStatus;

            var normalized = NormalizeFilename(att.Filename);
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 255)
                return ValidationErrorStatus;
            var filenameFromPath = Path.GetFileName(att.Path);
            var normalizedFromPath = NormalizeFilename(filenameFromPath);
            if (string.IsNullOrWhiteSpace(normalizedFromPath)
                || !string.Equals(normalizedFromPath, normalized, StringComparison.OrdinalIgnoreCase))
                return ValidationErrorStatus;

            var ext = Path.GetExtension(filenameFromPath);
            var fnExt = Path.GetExtension(normalized);
            if (!string.Equals(
                    SupportTicketAttachmentExtensions.NormalizeExtension(ext),
                    SupportTicketAttachmentExtensions.NormalizeExtension(fnExt),
                    StringComparison.OrdinalIgnoreCase))
                return ValidationErrorStatus;

            if (string.Equals(att.Kind, ScreenshotKind, StringComparison.Ordinal))
            {
                screenshotCount++;
                if (screenshotCount > 1
                    || att.SizeBytes > MaxScreenshotBytes
                    || !SupportTicketAttachmentExtensions.IsAllowedScreenshotExtension(ext))
                    return ValidationErrorStatus;
            }
            else
            {
                fileCount++;
                if (fileCount > MaxFiles
                    || att.SizeBytes > MaxFileBytes
                    || !SupportTicketAttachmentExtensions.IsAllowedFileExtension(ext))
                    return ValidationErrorStatus;
            }

            // Without file access, the hash can only be checked for shape: 64 hex digits in either
            // case.
            var sha = att.ContentSha256.Trim();
            if (sha.Length != 64 || !IsLowerOrUpperHex(sha))
                return ValidationErrorStatus;

            // Sums declared sizes, because nothing is read here.
            runningTotal += att.SizeBytes;
            if (runningTotal > MaxAggregateBytes)
                return ValidationErrorStatus;
        }

        return null;
    }

    /// <summary>
    /// Reduces input to a bare leaf name by stripping control and reserved characters, then
    /// trimming whitespace and trailing dots. For example, "..\report?.txt.." becomes "report.txt".
    /// The result is empty for blank, "." or ".." results.
    /// </summary>
    public static string NormalizeFilename(string? filename)
    {
        if (string.IsNullOrWhiteSpace(filename))
            return string.Empty;
        var leaf = Path.GetFileName(filename.Trim());
        if (string.IsNullOrWhiteSpace(leaf))
            return string.Empty;
        var sb = new StringBuilder(leaf.Length);
        foreach (var ch in leaf)
        {
            // Characters below space are control codes and are dropped.
            if (ch < ' ')
                continue;
            if (ch is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
                continue;
            sb.Append(ch);
        }

        var cleaned = sb.ToString().Trim().TrimEnd('.');
        if (cleaned.Length == 0 || cleaned == "." || cleaned == "..")
            return string.Empty;
        // A 300-character name is cut to its first 255 characters.
        if (cleaned.Length > 255)
            cleaned = cleaned[..255];
        return cleaned;
    }

    /// <summary>
    /// The id becomes a folder name, so only ASCII letters, digits, '-', '.' and '_' are allowed.
    /// "." and ".." are refused because they would name the parent folder or the parent's parent.
    /// </summary>
    public static bool TryNormalizeClientRequestId(string? clientRequestId, out string normalized)
    {
        normalized = string.Empty;
        var trimmed = clientRequestId?.Trim() ?? string.Empty;
        if (trimmed.Length is 0 or > SupportTicketIpcBounds.ClientRequestIdMaxLength || trimmed == "." || trimmed == "..")
            return false;
        foreach (var ch in trimmed)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_'))
                return false;
        }

        normalized = trimmed;
        return true;
    }

    public static bool TryValidatePathUnderRoot(string path, string expectedRoot, out string fullPath)
    {
        fullPath = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                return false;
            // Any ".." substring is refused before GetFullPath could collapse it.
            if (path.Contains("..", StringComparison.Ordinal))
                return false;
            // Exceptions from malformed paths land in the catch and yield false with an empty
            // fullPath.
            fullPath = Path.GetFullPath(path);
            return IsStrictlyUnderDirectory(fullPath, expectedRoot, requireDirectChild: true);
        }
        catch
        {
            fullPath = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Parent = canonical LocalAppData of interactive user's token SID (via HKLM ProfileList);
    /// fallback: Environment.SpecialFolder.LocalApplicationData when SID unavailable. Child name
    /// must match normalized client_request_id (defense-in-depth).
    /// </summary>
    public static bool TryResolveExpectedRoot(
        string? clientRequestId,
        SecurityIdentifier? interactiveUserSid,
        out string expectedRoot,
        out string? errorStatus)
    {
        expectedRoot = string.Empty;
        // Preset so every false return below carries the validation status.
        errorStatus = ValidationErrorStatus;
        if (!TryNormalizeClientRequestId(clientRequestId, out var normalizedCrid))
            return false;

        string? localAppData = null;
        // The process's own LocalAppData is used when no SID is given or the registry lookup
        // fails, including when the profile's folder does not exist.
        if (interactiveUserSid is not null
            && TryGetLocalAppDataForSid(interactiveUserSid, out var sidLocalAppData))
        {
            localAppData = sidLocalAppData;
        }
        else
        {
            localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        if (string.IsNullOrWhiteSpace(localAppData))
            return false;

        string parent;
        string candidateRoot;
        try
        {
            // For id "abc", candidateRoot is <LocalAppData>\NorriNia\SupportTickets\abc.
            parent = Path.GetFullPath(Path.Combine(localAppData, "NorriNia", "SupportTickets"));
            candidateRoot = Path.GetFullPath(Path.Combine(parent, normalizedCrid));
        }
        catch
        {
            return false;
        }

        // Confirms the id did not resolve outside or below the SupportTickets folder.
        if (!IsStrictlyUnderDirectory(candidateRoot, parent, requireDirectChild: true))
            return false;
        if (!string.Equals(Path.GetFileName(candidateRoot), normalizedCrid, StringComparison.OrdinalIgnoreCase))
            return false;

        expectedRoot = candidateRoot;
        errorStatus = null;
        return true;
    }

    public static bool TryGetLocalAppDataForSid(SecurityIdentifier sid, out string localAppData)
    {
        localAppData = string.Empty;
        try
        {
            // Reads the profile path recorded for the SID under HKLM. Environment variables such
            // as %SystemDrive% are expanded, and AppData\Local is appended.
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid.Value}");
            if (key?.GetValue("ProfileImagePath") is not string profilePath || string.IsNullOrWhiteSpace(profilePath))
                return false;
            var expanded = Environment.ExpandEnvironmentVariables(profilePath);
            localAppData = Path.Combine(expanded, "AppData", "Local");
            return Directory.Exists(localAppData);
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryOpenVerifyAndRead(
        string fullPath,
        string expectedRoot,
        long expectedSize,
        long maxForKind,
        out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        FileStream? stream = null;
        try
        {
            // FileShare.Read lets other readers in but denies writers while the handle is open, so
            // length and contents stay stable during the read.
            stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);

            // The handle's final path reveals where a link or junction in the requested path
            // actually led. That real location must also be a direct child of the request folder.
            if (!TryGetFinalPathName(stream.SafeFileHandle, out var finalPath))
                return false;
            // The prefix is stripped so the path compares against expectedRoot, which has no
            // extended-length prefix.
            finalPath = StripExtendedDevicePrefix(finalPath);
            finalPath = Path.GetFullPath(finalPath);
            if (!IsStrictlyUnderDirectory(finalPath, expectedRoot, requireDirectChild: true))
                return false;

            var attrs = File.GetAttributes(fullPath);
            // A file that is itself a reparse point is refused even when its final path is inside
            // the folder; the attributes are read from the path as given, not from the target.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                return false;

            // The size must match the declared size exactly, not just stay under the cap.
            if (stream.Length != expectedSize)
                return false;
            if (stream.Length > maxForKind || expectedSize > maxForKind)
                return false;
            // Guards the conversion to an int array length.
            if (stream.Length > int.MaxValue)
                return false;

            bytes = new byte[stream.Length];
            var offset = 0;
            // Read may return fewer bytes than requested, so the loop continues. A zero return
            // before the buffer fills means the file is shorter than claimed.
            while (offset < bytes.Length)
            {
                var read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }

            return bytes.Length == expectedSize;
        }
        catch
        {
            // Reset so a failure never hands out partially read data.
            bytes = Array.Empty<byte>();
            return false;
        }
        finally
        {
            stream?.Dispose();
        }
    }

    internal static bool IsStrictlyUnderDirectory(string fullPath, string directory, bool requireDirectChild)
    {
        // A trailing separator is added so "C:\root" does not match "C:\rootX\a.png".
        var dir = Path.GetFullPath(directory);
        if (!dir.EndsWith(Path.DirectorySeparatorChar) && !dir.EndsWith(Path.AltDirectorySeparatorChar))
            dir += Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(fullPath);
        if (!target.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            return false;
        // The relative path detects escapes and the folder itself (".").
        var rel = Path.GetRelativePath(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), target);
        if (rel.StartsWith("..", StringComparison.Ordinal) || string.Equals(rel, ".", StringComparison.Ordinal))
            return false;
        // With a direct child required, any separator in the relative path fails. For folder
        // C:\A\B, "c.png" passes but "sub\c.png" does not.
        if (requireDirectChild && (rel.Contains(Path.DirectorySeparatorChar) || rel.Contains(Path.AltDirectorySeparatorChar)))
            return false;
        return true;
    }

    private static bool TryGetFinalPathName(SafeFileHandle handle, out string finalPath)
    {
        finalPath = string.Empty;
        if (handle.IsInvalid)
            return false;
        var buffer = new StringBuilder(MaxFinalPathChars);
        var len = GetFinalPathNameByHandleW(handle, buffer, buffer.Capacity, FinalPathFlagsNone);
        // Zero means the call failed. A value over capacity is the required size, meaning the path
        // did not fit.
        if (len == 0 || len > buffer.Capacity)
            return false;
        finalPath = buffer.ToString(0, len);
        return finalPath.Length > 0;
    }

    /// <summary>
    /// Converts "\\?\UNC\server\share" to "\\server\share" and "\\?\C:\x" to "C:\x"; other paths
    /// are returned unchanged.
    /// </summary>
    private static string StripExtendedDevicePrefix(string path)
    {
        const string uncPrefix = @"\\?\UNC\";
        if (path.StartsWith(uncPrefix, StringComparison.OrdinalIgnoreCase))
            return @"\\" + path[uncPrefix.Length..];
        const string devicePrefix = @"\\?\";
        if (path.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase))
            return path[devicePrefix.Length..];
        return path;
    }

    /// <summary>
    /// An empty string returns true; callers check the length separately.
    /// </summary>
    private static bool IsLowerOrUpperHex(string value)
    {
        foreach (var c in value)
        {
            var ok = c is >= 'a' and <= 'f' or >= 'A' and <= 'F' or >= '0' and <= '9';
            if (!ok)
                return false;
        }

        return true;
    }
}
