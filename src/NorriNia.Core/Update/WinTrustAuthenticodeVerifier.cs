using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace NorriNia.Core.Update;

/// <summary>
/// Verifies a package's Authenticode signature with WinVerifyTrust (chain trusted, revocation
/// checked, no UI) and then requires the signer certificate's thumbprint to be on the allowlist.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WinTrustAuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

    public AuthenticodeVerifyResult Verify(string filePath, IReadOnlyList<string> allowedThumbprints)
    {
        var status = WinVerifyTrustFile(filePath, out var thumbprint);
        if (status != 0 || thumbprint is null)
        {
            return new AuthenticodeVerifyResult
            {
                Success = false,
                ReasonCode = "unsigned",
                Message = $"Authenticode signature is missing or not trusted (WinVerifyTrust 0x{status:X8}).",
            };
        }

        if (!allowedThumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
        {
            return new AuthenticodeVerifyResult
            {
                Success = false,
                ReasonCode = "verify_failed",
                Message = $"Authenticode signer {thumbprint} is not in the thumbprint allowlist.",
            };
        }

        return new AuthenticodeVerifyResult { Success = true };
    }

    /// <summary>
    /// Returns WinVerifyTrust's status; on success also the thumbprint of the signer certificate
    /// that WinVerifyTrust verified, read from its state data before that is closed.
    /// </summary>
    private static int WinVerifyTrustFile(string filePath, out string? signerThumbprint)
    {
        signerThumbprint = null;
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
        };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, fDeleteOld: false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
            };
            var action = WintrustActionGenericVerifyV2;
            var status = WinVerifyTrust(new nint(-1), ref action, ref data);
            try
            {
                if (status == 0)
                {
                    var provData = WTHelperProvDataFromStateData(data.hWVTStateData);
                    var signer = provData == 0 ? 0 : WTHelperGetProvSignerFromChain(provData, 0, false, 0);
                    var provCert = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
                    // CRYPT_PROVIDER_CERT starts with a DWORD cbStruct, then the PCCERT_CONTEXT.
                    var certContext = provCert == 0 ? 0 : Marshal.ReadIntPtr(provCert, IntPtr.Size);
                    if (certContext != 0)
                    {
                        using var certificate = new X509Certificate2(certContext);
                        signerThumbprint = certificate.Thumbprint;
                    }
                }
            }
            finally
            {
                // The verify step keeps state data that only a close call releases.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(new nint(-1), ref action, ref data);
            }

            return status;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint pProvData,
        uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint pSgnr, uint idxCert);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }
}
