namespace LORVIDEX.Core.Heidelberg {
    // One decided-or-owed actions-ledger row, keyed by series id and identified by the SDB file stamp
    // and content hash.
    public sealed class HeyexLedgerRow {
        public int Sid { get; set; }
        public long SdbSizeBytes { get; set; }
        public long SdbLastWriteUtcTicks { get; set; }
        public string Sha256 { get; set; }                      // content half of the identity
        public HeyexLedgerOutcome Outcome { get; set; }
        public string Reason { get; set; }                       // stable token, e.g. sha-verify-failed
        public long UtcTicks { get; set; }                       // Utc ticks of the decided write
        // Pending columns:
        public int Attempts { get; set; }                        // worker tries so far
        public long OwedSinceUtcTicks { get; set; }              // Utc ticks -- first failure
        public long NextRetryUtcTicks { get; set; }              // Utc ticks of the next retry
        public string DecidedBuild { get; set; }                 // build that decided the row
        // An all-zero stamp (unknown) never counts as a change.
        public bool StampChanged(long sdbSizeBytes, long sdbLastWriteUtcTicks) {
            return !(sdbSizeBytes == 0L && sdbLastWriteUtcTicks == 0L)
                && (sdbSizeBytes != SdbSizeBytes || sdbLastWriteUtcTicks != SdbLastWriteUtcTicks);
        }
    }
}
