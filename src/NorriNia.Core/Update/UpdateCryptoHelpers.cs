using System.Security.Cryptography;

namespace NorriNia.Core.Update;

/// <summary>
/// Hashing, hex-format and version-order rules shared by the update request, manifest and staging.
/// </summary>
public static class UpdateCryptoHelpers
{
    public static string Sha256HexLower(byte[] data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> Sha256HexLowerAsync(Stream stream, CancellationToken cancellationToken) =>
        Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Compares dotted versions segment by segment: digit-only segments by number, any other
    /// segment ordinally; a missing segment counts as "0", so "1.2" equals "1.2.0".
    /// </summary>
    public static int CompareVersionStrings(string left, string right)
    {
        var a = left.Trim().Split('.');
        var b = right.Trim().Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : "0";
            var y = i < b.Length ? b[i] : "0";
            int c;
            if (x.Length > 0 && y.Length > 0 && x.All(char.IsAsciiDigit) && y.All(char.IsAsciiDigit))
            {
                x = x.TrimStart('0');
                y = y.TrimStart('0');
                c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
            }
            else
            {
                c = string.CompareOrdinal(x, y);
            }

            if (c != 0)
            {
                return Math.Sign(c);
            }
        }

        return 0;
    }

    /// <summary>True for exactly 64 characters of 0-9 and a-f.</summary>
    public static bool IsLowercaseSha256Hex(string value) =>
        value.Length == 64 && value.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// True for a certificate thumbprint as Windows shows it: 40 characters (SHA-1) of 0-9 and A-F.
    /// </summary>
    public static bool IsAuthenticodeThumbprint(string value) =>
        value.Length == 40 && value.All(c => char.IsAsciiDigit(c) || c is >= 'A' and <= 'F');
}
