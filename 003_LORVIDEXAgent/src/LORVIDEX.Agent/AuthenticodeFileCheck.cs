/*
 * Checks a file's Authenticode signature by building WINTRUST_FILE_INFO and WINTRUST_DATA in
 * unmanaged memory and calling WinVerifyTrust with the verify action. It then follows the returned
 * state data to the first signer's first chain certificate to read its thumbprint and subject. The
 * signer must be read before the second WinVerifyTrust call, with the close action, releases that
 * state. A finally block releases the state and all unmanaged buffers even when reading the signer
 * throws.
 */
using System;
using System.Runtime.InteropServices;

namespace LORVIDEX.Agent;

/// <summary>
/// Verifies a file's digital signature through WinVerifyTrust and reports the
/// signing certificate's identity. The OS consults its own trust store, so a
/// certificate it rejects fails here as well.
/// </summary>
internal static class AuthenticodeFileCheck
{
    /// <summary>
    /// These go into the UI, revocation, union-choice and state-action fields of WinTrustData; the
    /// two provider flags are combined with a bitwise OR in Check.
    /// </summary>
    private const int WtdUiNone = 2;
    private const int WtdRevokeNone = 0;
    private const int WtdChoiceFile = 1;
    private const int WtdStateActionVerify = 1;
    private const int WtdStateActionClose = 2;
    private const int WtdRevocationCheckNone = 0x00000010;
    private const int WtdCacheOnlyUrlRetrieval = 0x00001000;

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Passed as the window handle to every WinVerifyTrust call in place of a real window.
    /// </summary>
    private static readonly IntPtr NoWindow = new(-1);

    /// <summary>
    /// Result holds the raw WinVerifyTrust return value; Thumbprint and Subject stay null when no
    /// signer certificate could be read.
    /// </summary>
    internal sealed class Answer
    {
        public int    Result     { get; set; }
        public string? Thumbprint { get; set; }
        public string? Subject    { get; set; }
    }

    // WINTRUST_FILE_INFO
    private struct WinTrustFileInfo
    {
        /// <summary>
        /// Fields follow the native order because StructureToPtr copies this struct field by field
        /// into unmanaged memory; cbStruct tells the API which size the caller used.
        /// </summary>
        public int    cbStruct;
        public nint   pcwszFilePath;
        public nint   hFile;
        public nint   pgKnownSubject;
    }

    // WINTRUST_DATA
    private struct WinTrustData
    {
        public int  cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int  dwUIChoice;
        public int  fdwRevocationChecks;
        public int  dwUnionChoice;
        public nint pFile;
        public int  dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int  dwProvFlags;
        public int  dwUIContext;
        public nint pSignatureSettings;
    }

    // CRYPT_PROVIDER_SGNR — the signer the chain terminates at.
    private struct ProviderSigner
    {
        /// <summary>
        /// Only the leading native fields are declared, so PtrToStructure copies just that prefix
        /// of the signer record.
        /// </summary>
        public int  cbStruct;
        public int  verifyAsOfLow;
        public int  verifyAsOfHigh;
        public int  csCertChain;
        public nint pasCertChain;
    }

    // CRYPT_PROVIDER_CERT
    private struct ProviderCert
    {
        public int  cbStruct;
        public nint pCert;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint   providerData,
        int    signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        int    counterSignerIndex);

    /// <summary>
    /// Runs the signature check. A zero result means the file is signed and
    /// the chain came out trusted; revocation is not checked and no network
    /// retrieval is involved.
    /// </summary>
    public static Answer Check(string path)
    {
        Answer answer = new();

        Guid action = GenericVerifyV2;
        // This is allocated before the try so the finally can free it unconditionally, and it must
        // outlive both WinVerifyTrust calls because the file info points at it.
        nint filePath = Marshal.StringToHGlobalUni(path);
        nint fileInfo = IntPtr.Zero;
        WinTrustData data = default;

        try
        {
            WinTrustFileInfo info = new()
            {
                cbStruct = Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = filePath,
            };

            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(info, fileInfo, false);

            data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfo,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
            };

            // WinVerifyTrust writes hWVTStateData back through the ref parameter; ReadSigner and
            // the close call below both use that handle.
            answer.Result = WinVerifyTrust(NoWindow, ref action, ref data);

            // This runs whatever the result, so a file whose chain is rejected can still report a
            // thumbprint and subject if the state data holds a signer.
            ReadSigner(data.hWVTStateData, answer);
        }
        finally
        {
            if (data.hWVTStateData != IntPtr.Zero)
            {
                // Reusing the same struct with the close action releases the state data, which
                // happens only after ReadSigner because the provider and signer pointers belong to
                // that state.
                data.dwStateAction = WtdStateActionClose;
                WinVerifyTrust(NoWindow, ref action, ref data);
            }

            if (fileInfo != IntPtr.Zero)
                Marshal.FreeHGlobal(fileInfo);

            Marshal.FreeHGlobal(filePath);
        }

        return answer;
    }

    /// <summary>
    /// Reads the signer the chain terminates at. The leaf of the chain is the
    /// certificate that actually signed the file.
    /// </summary>
    private static void ReadSigner(nint stateData, Answer answer)
    {
        if (stateData == IntPtr.Zero)
            return;

        nint provider = WTHelperProvDataFromStateData(stateData);
        // Index 0 with counterSigner false requests the primary signer rather than a
        // countersigner.
        nint signer = provider == IntPtr.Zero
            ? IntPtr.Zero
            : WTHelperGetProvSignerFromChain(provider, 0, false, 0);

        if (signer == IntPtr.Zero)
            return;

        ProviderSigner s = Marshal.PtrToStructure<ProviderSigner>(signer);

        if (s.csCertChain < 1 || s.pasCertChain == IntPtr.Zero)
            return;

        // Only the first ProviderCert in the chain array is read.
        ProviderCert slot = Marshal.PtrToStructure<ProviderCert>(s.pasCertChain);

        if (slot.pCert == IntPtr.Zero)
            return;

        // The managed certificate is disposed on return; only its thumbprint and subject strings
        // stay in the answer.
        using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(slot.pCert);

        answer.Thumbprint = certificate.Thumbprint;
        answer.Subject = certificate.Subject;
    }
}
