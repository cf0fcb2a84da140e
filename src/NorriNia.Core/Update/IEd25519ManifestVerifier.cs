namespace NorriNia.Core.Update;

public interface IEd25519ManifestVerifier
{
    /// <summary>
    /// kid selects the verification key (null: any trusted key); failureReason explains a false result.
    /// </summary>
    bool TryVerify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signature,
        string? kid,
        out string? failureReason);
}
