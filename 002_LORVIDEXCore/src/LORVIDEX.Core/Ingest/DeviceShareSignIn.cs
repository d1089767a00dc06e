using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Rules for the Windows sign-in dialog used when testing a device share.
    /// </summary>
    public static class DeviceShareSignIn
    {
        public const int CredPackIdProviderCredentials = 8;
        public const int CredPackProtectedCredentials = 1;
        public const int Typed = -1;

        /// <summary>
        /// The packings the dialog is tried with, in order.
        /// </summary>
        public static readonly IReadOnlyList<int> Packings = new[] { CredPackIdProviderCredentials, Typed };

        public static bool AskTypedAfterPrefill(bool prefilled, int? smbCheck, bool openedOk)
        {
            return prefilled && smbCheck.HasValue && smbCheck.Value == 0 && !openedOk;
        }

        /// <summary>
        /// True for ERROR_CANCELLED, as a plain Win32 code or as an HRESULT.
        /// </summary>
        public static bool IsCancelled(uint errorCode)
        {
            return errorCode == 1223u || errorCode == 0x800704C7u;
        }
    }
}
