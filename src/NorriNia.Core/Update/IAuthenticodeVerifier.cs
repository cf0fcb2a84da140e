/*
 * Contract checking a file's Authenticode signature against allowed thumbprints.
 */
namespace NorriNia.Core.Update;

public interface IAuthenticodeVerifier
{
    AuthenticodeVerifyResult Verify(string filePath, IReadOnlyList<string> allowedThumbprints);
}
