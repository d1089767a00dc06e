/*
 * Collects the timings and counts of one watcher tick, phase by phase (listing, header reads,
 * planning, persisting), and flattens them into a single key=value log line through Describe.
 * Setters are internal, so the values are filled in within the assembly.
 */
using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Everything one routine tick read and decided, already timed.
    /// </summary>
    public sealed class CirrusTickMetrics
    {
        public bool Ran { get; internal set; }
        public long TotalMs { get; internal set; }

        public long ListBucketsMs { get; internal set; }
        public long ListingMs { get; internal set; }
        public int BucketsRelisted { get; internal set; }
        public int ListingEntries { get; internal set; }

        public int FilesAdded { get; internal set; }
        public int FilesChanged { get; internal set; }
        public int FilesGone { get; internal set; }
        public long HeaderMs { get; internal set; }
        public int HeaderReads { get; internal set; }
        public long BytesRead { get; internal set; }

        public long PlanMs { get; internal set; }
        public int Stats { get; internal set; }
        public int CloudChecks { get; internal set; }
        public int WalkSkips { get; internal set; }

        public int EmittedLive { get; internal set; }
        public int EmittedHistory { get; internal set; }
        public int EmittedFollowUp { get; internal set; }
        public int CloudSkipped { get; internal set; }
        // The history allowance (CirrusPlanner.HistoryBudget).
        public int HistoryBudget { get; internal set; }
        public int SafetyRelists { get; internal set; }
        public int BurstRelists { get; internal set; }
        /// <summary>
        /// Describe prints this as 1 or 0, while MoreWork is printed by string.Format as True or
        /// False.
        /// </summary>
        public bool CheapListing { get; internal set; }
        public string Notice { get; internal set; }
        public int ListingsDeferred { get; internal set; }
        public int Probes { get; internal set; }
        public bool MoreWork { get; internal set; }

        public int NewestRelists { get; internal set; }
        public int BucketDatesRead { get; internal set; }
        public int ListingFailures { get; internal set; }
        public int BackgroundListings { get; internal set; }
        public int CloudLookupsSkipped { get; internal set; }
        public int MissingRechecks { get; internal set; }

        public long PersistMs { get; internal set; }
        public long PersistChars { get; internal set; }
        /// <summary>
        /// A null problem prints as an empty problem= value rather than failing.
        /// </summary>
        public string Problem { get; internal set; }

        public string Describe()
        {
            // Problem is argument 26, but its placeholder comes last, so problem= always ends the
            // formatted part even though NewestRelists through BackgroundListings are arguments 27
            // to 30. A new argument must get the next index (31), or the existing placeholders
            // would point at the wrong values. The four fields after the format call are appended
            // by concatenation with the invariant culture, so they follow problem= in the log
            // line.
            return string.Format(CultureInfo.InvariantCulture,
                "ms={0} listBuckets={1} listing={2} relisted={3} entries={4} added={5} changed={6} gone={7} headerMs={8} headers={9} bytes={10} planMs={11} stats={12} cloud={13} walkSkips={14} live={15} history={16} followUp={17} cloudSkip={18} budget={19} persistMs={20} persistChars={21} safetyRelists={22} deferredListings={23} probes={24} moreWork={25} newestRelists={27} bucketDates={28} listingFailures={29} backgroundListings={30} problem={26}",
                TotalMs, ListBucketsMs, ListingMs, BucketsRelisted, ListingEntries,
                FilesAdded, FilesChanged, FilesGone, HeaderMs, HeaderReads, BytesRead,
                PlanMs, Stats, CloudChecks, WalkSkips, EmittedLive, EmittedHistory,
                EmittedFollowUp, CloudSkipped, HistoryBudget, PersistMs, PersistChars,
                SafetyRelists, ListingsDeferred, Probes, MoreWork, Problem ?? string.Empty,
                NewestRelists, BucketDatesRead, ListingFailures, BackgroundListings)
                + " burstRelists=" + BurstRelists.ToString(CultureInfo.InvariantCulture)
                + " cloudLookupsSkipped=" + CloudLookupsSkipped.ToString(CultureInfo.InvariantCulture)
                + " cheapListing=" + (CheapListing ? "1" : "0")
                + " missingRechecks=" + MissingRechecks.ToString(CultureInfo.InvariantCulture);
        }
    }
}
