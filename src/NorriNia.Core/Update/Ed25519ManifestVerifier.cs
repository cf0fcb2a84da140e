using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NorriNia.Core.Update;

/// <summary>
/// Checks the Ed25519 signature of the raw manifest bytes against the trusted public keys handed
/// in by key id. A null key id accepts a signature made by any of the trusted keys.
/// </summary>
public sealed class Ed25519ManifestVerifier : IEd25519ManifestVerifier
{
    private readonly Dictionary<string, Ed25519PublicKeyParameters> _keys = new(StringComparer.Ordinal);

    /// <param name="trustedPublicKeys">Key id → 32-byte raw Ed25519 public key.</param>
    public Ed25519ManifestVerifier(IReadOnlyDictionary<string, byte[]> trustedPublicKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedPublicKeys);
        foreach (var (kid, key) in trustedPublicKeys)
        {
            _keys[kid] = new Ed25519PublicKeyParameters(key);
        }
    }

    public bool TryVerify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signature,
        string? kid,
        out string? failureReason)
    {
        IEnumerable<Ed25519PublicKeyParameters> candidates;
        if (kid is null)
        {
            candidates = _keys.Values;
        }
        else if (_keys.TryGetValue(kid, out var key))
        {
            candidates = [key];
        }
        else
        {
            failureReason = $"Unknown manifest signing key '{kid}'.";
            return false;
        }

        var sig = signature.ToArray();
        foreach (var candidate in candidates)
        {
            var signer = new Ed25519Signer();
            signer.Init(forSigning: false, candidate);
            signer.BlockUpdate(manifestBytes);
            if (signer.VerifySignature(sig))
            {
                failureReason = null;
                return true;
            }
        }

        failureReason = "Manifest signature is invalid.";
        return false;
    }
}
