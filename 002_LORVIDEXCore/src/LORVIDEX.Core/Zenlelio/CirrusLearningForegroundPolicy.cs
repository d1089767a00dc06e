using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Discovery-only settings. The contract intentionally has no remote publication toggle.
    /// </summary>
    public sealed class CirrusDiscoverySettings
    {
        /// <summary>"today" or "backlog".</summary>
        public string HistoryWindow { get; set; } = "today";
        /// <summary>Kept for the discovery-candidate tie-breaker.</summary>
        public bool NewestFirst { get; set; } = true;
    }
    /// <summary>
    /// One instrument tick, as measured — the questions a pass asks before it spends a
    /// foreground second. All facts, no decisions.
    /// </summary>
    public sealed class CirrusTickInput
    {
        public int WaitingInSaveLane { get; set; }
        public bool OtherFastLaneBusy { get; set; }
        /// <summary>
        /// The last live ingest seen, when one was measured; null when the caller measured none.
        /// </summary>
        public DateTime? LastLiveIngestUtc { get; set; }
        public bool HistoryPaused { get; set; }
        public CirrusDiscoverySettings Settings { get; set; } = new CirrusDiscoverySettings();
    }
}
