using System;

namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// The credential store failed in a way that did NOT mean "there was nothing stored".
    /// </summary>
    /// <remarks>
    /// The store could not be read at all. Treating that as "no stored sign-in" would discard a working session.
    /// </remarks>
    public sealed class RefreshTokenVaultUnavailableException : Exception
    {
        public string HResultText { get { return "0x" + HResult.ToString("X8"); } }

        public RefreshTokenVaultUnavailableException(int hresult, Exception innerException)
            : base("The refresh-token store could not be read (" + "0x" + hresult.ToString("X8") + ").", innerException)
        {
            HResult = hresult;
        }
    }

    /// <summary>
    /// The one store error that means the store is readable and empty.
    /// </summary>
    public static class RefreshTokenVaultErrors
    {
        /// <summary>
        /// 0x80070490, "Element not found". The only error that is answered with "nothing is stored".
        /// </summary>
        public const int ElementNotFound = unchecked((int)0x80070490);

        public static bool MeansNothingStored(int hresult) { return hresult == ElementNotFound; }
    }
}
