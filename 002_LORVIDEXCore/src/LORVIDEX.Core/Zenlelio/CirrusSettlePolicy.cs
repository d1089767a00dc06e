using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// How long a CIRRUS scan is waited for before it is treated as settled.
    /// </summary>
    public static class CirrusSettlePolicy
    {
        /// <summary>How long a scan may stay held while its files are busy before the hold may
        /// expire; the same window the HEYEX settle policy uses (a chosen value).</summary>
        public static readonly TimeSpan BusyHoldWindow = TimeSpan.FromHours(12);

        /// <summary>How long a new scan waits for the device's analysis to be written next to it
        /// (a chosen value, below the 30-minute wait for an orphan analysis).</summary>
        public static readonly TimeSpan DefaultAnalysisWait = TimeSpan.FromMinutes(5);
    }
}
