namespace NorriNia.Core.Uid;

/// <summary>
/// Display helpers for device identifiers. Empty input always yields an empty string rather than
/// null.
/// </summary>
public static class UidFormat
{
    /// <summary>
    /// Dashed UID for display (<c>####-####</c>).
    /// No formatting when only <see cref="Guid"/> is known yet.
    /// </summary>
    public static string ToDisplay(string? uid)
    {
        if (string.IsNullOrWhiteSpace(uid))
        {
            return string.Empty;
        }

        var trimmed = uid.Trim();
        // Only exactly eight ASCII-or-Unicode digits are dashed, for example "12345678" becomes
        // "1234-5678". Anything else is returned trimmed but otherwise unchanged.
        if (trimmed.Length == 8 && trimmed.All(char.IsDigit))
        {
            return trimmed[..4] + "-" + trimmed[4..];
        }

        return trimmed;
    }

    /// <summary>First 8 hex of GUID when numeric UID is not available yet.</summary>
    public static string ShortDeviceId(Guid deviceId)
    {
        if (deviceId == Guid.Empty)
        {
            return string.Empty;
        }

        // The "N" format has no dashes, so this is the first 8 hex characters in lowercase, for
        // example "3f2a9c01".
        return deviceId.ToString("N")[..8];
    }
}
