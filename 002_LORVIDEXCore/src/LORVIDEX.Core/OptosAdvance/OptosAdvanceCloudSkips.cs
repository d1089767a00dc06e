using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// The seen-ledger rows of files not copied because the cloud already held them.
    /// </summary>
    public static class OptosAdvanceCloudSkips
    {
        /// <summary>A cloud skip is recorded as a zero-length row; a copied file always has bytes.</summary>
        public static bool IsCloudSkip(OptosLocalSeenLedgerRow row)
        {
            return row != null && row.SizeBytes == 0L;
        }
    }
}
